/*
 * Holds one named firmware blob and computes its checksum once, in the constructor. A .hex file is
 * first laid out as an image by FileUtility.GetHexBytes, and any other file is summed raw.
 */
using System;

namespace ATCFirmwareFile
{
    public class FwFile
    {
        private FileProperties properties = null;

        private ushort? _crc = null;
        public ushort? CRC
        {
            get { return ( _crc ); }
            private set { _crc = value; }
        }

        public FwFile(byte[] fileData, string filename)
        {
            // Reassigning FileData or Filename later does not recompute Properties or CRC.
            this.FileData = fileData;
            this.Filename = filename;
            // A name that GetFileProperties rejects leaves Properties and CRC null.
            try
            {
                this.properties = FileUtility.GetFileProperties( this.Filename );
            } catch (Exception)
            {
                this.properties = null;
            }

            if (this.properties != null)
            {
                // Errors from hex parsing are raised outside the try, so they propagate from the
                // constructor.
                this.CRC = CrcHelper.Crc2(this.GetCrcFileBytes());
            }
        }

        public string Filename
        {
            get;
            set;
        }

        public byte[] FileData
        {
            get;
            set;
        }

        public FileProperties Properties
        {
            get
            {
                return properties;
            }
        }

        private byte[] GetCrcFileBytes()
        {
            if (this.Properties.Extension.Equals(".hex", System.StringComparison.OrdinalIgnoreCase) )
            {
                return FileUtility.GetHexBytes( this.FileData );
            }
            else
            {
                return this.FileData;
            }
        }
    }
}
