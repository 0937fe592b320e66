/*
 * Base for widgets, pages, folders and panels: it carries the row version and a settable
 * collection of component images through a private backing field.
 */
using System.Collections.Generic;

using SoldeVo.Interfaces;

namespace SoldeVo
{
    public class Component : IRowVersioned
    {
        public byte[] RowVersion { get; set; }

        public virtual string DataType { get; set; }
        private ICollection<ComponentImage> images;

        public virtual ICollection<ComponentImage> Images
        {
            get { return this.images; }
            set { this.images = value; }
        }
    }
}
