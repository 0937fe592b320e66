/*
 * Reports progress as a percentage with a completion flag; nothing here enforces the 0 to 100
 * range.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class ProgressStatusUpdate
    {
        /// <summary>
        /// Between 0 and 100
        /// </summary>
        public double ProgressAmount { get; set; }
        public bool Complete { get; set; }
    }
}
