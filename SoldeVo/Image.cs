/*
 * Describes one image file by path, file name and number, with its type and an X, Y, Width and
 * Height rectangle. It has both a row version and the app configuration and version numbers from
 * IAppVersioned.
 */
using System;

using SoldeVo.Interfaces;

namespace SoldeVo
{
    public class Image : IRowVersioned, IAppVersioned
    {
        public int Id { get; set; }
        public byte[] RowVersion { get; set; }

        public string Path { get; set; }
        public string FileName { get; set; }
        public int ImageTypeId { get; set; }

        public virtual ImageType ImageType { get; set; }
        public string Name { get; set; }
        public string ImageNumber { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Configuration { get; set; }
        public int Version { get; set; }
    }
}
