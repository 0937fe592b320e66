using System.Collections.Generic;

namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// One flag per widget, in the bit order used by BinaryParserHelper.
    /// </summary>
    public class WidgetVisibilityDetails
    {
        public List<bool> VisibilityFlags { get; set; }
    }
}
