using System.IO;

namespace ATCFirmwareFile
{

    public class FileProperties
    {
        public enum FileTypes
        {
            FLASH,
            FC_RELEASE,
            MEMMAP,
            FC,
            OTHER,
        }

        /// <summary>
        /// Derived on each read from Extension, NumberPrefix and Number, ignoring case. Anything
        /// not matched below is OTHER, e.g. a .hex with prefix "P".
        /// </summary>
        public FileTypes FileType
        {
            get
            {
                if (Extension.Equals(".hex", System.StringComparison.OrdinalIgnoreCase) )
                {
                    if (string.IsNullOrEmpty(NumberPrefix) )
                        return FileTypes.FLASH;
                    else if (NumberPrefix.Equals("e", System.StringComparison.OrdinalIgnoreCase) )
                        return FileTypes.MEMMAP;
                }
                else if (Extension.Equals(".fc", System.StringComparison.OrdinalIgnoreCase) )
                {
                    if (NumberPrefix.Equals("FC", System.StringComparison.OrdinalIgnoreCase) )
                    {
                        // Compared as text, so "255" gives FC_RELEASE but "0255" gives FC.
                        if (Number.Equals("255", System.StringComparison.OrdinalIgnoreCase) )
                            return FileTypes.FC_RELEASE;
                        else
                            return FileTypes.FC;
                    }
                }
                return FileTypes.OTHER;
            }
        }

        // name without version number/extension
        public string Name
        {
            get; set;
        }

        // numeric without configuration
        public int Version
        {
            get; set;
        }

        // numeric without version numbers
        public int Configuration
        {
            get; set;
        }

        // the whole number portion of file name, that start with number
        public string Number
        {
            get; set;
        }

        // the prefix in front of the number denoting the file type
        public string NumberPrefix
        {
            get; set;
        }

        // optional suffix after the number
        public string NumberSuffix
        {
            get; set;
        }

        // v, ver or mem between configuration and version
        public string VersionSplitter
        {
            get; set;
        }

        // file extension, e.g. ".hex" or ".fc"
        public string Extension
        {
            get; set;
        }

        // File object
        public FileInfo file
        {
            get; set;
        }

        // Width if sized
        public int? Width
        {
            get; set;
        }

        /// <summary>
        /// Height if sized; set together with Width from the same part of the name.
        /// </summary>
        public int? Height
        {
            get; set;
        }

        /// <summary>
        /// True only when both dimensions were parsed, e.g. "s320x240" gives Width 320 and Height
        /// 240.
        /// </summary>
        public bool IsSized => Width.HasValue && Height.HasValue;
    }
}
