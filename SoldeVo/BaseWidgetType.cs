/*
 * Names a kind of widget and links it to its widgets and to the image types it may use; the nested
 * Types match PicklistEnums.WidgetTypes by name and number.
 */
using System.Collections.Generic;

namespace SoldeVo
{
    public class BaseWidgetType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public virtual ICollection<BaseWidget> BaseWidgets { get; set; }
        public virtual ICollection<ImageType> ImageTypes { get; set; }
        public enum Types
        {
            Button = 1,
            Numeric = 2,
            Graph = 3,
            Image = 4,
            Overlay = 5,
            Video = 6
        }
    }
}
