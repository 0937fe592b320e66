/*
 * A named image category, linked many-to-many with widget types through the two collections and
 * one-to-many with its images.
 */
using System.Collections.Generic;

using SoldeVo.Interfaces;

namespace SoldeVo
{
    public class ImageType : IRowVersioned
    {
        public int Id { get;set;}
        public byte[] RowVersion { get; set; }

        public string Name { get; set; }
        public virtual ICollection<Image> Images { get; set; } 
        public virtual ICollection<BaseWidgetType> BaseWidgetTypes { get; set; }
    }
}
