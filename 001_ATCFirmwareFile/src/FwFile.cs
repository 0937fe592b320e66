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
            this.FileData = fileData;
            this.Filename = filename;
            try
            {
                this.properties = FileUtility.GetFileProperties( this.Filename );
            } catch (Exception)
            {
                this.properties = null;
            }

            if (this.properties != null)
            {
                this.CRC = CrcHelper.Crc2(this.getCRCFileBtyes());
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

        private byte[] getCRCFileBtyes()
        {
            var fd = new System.Collections.Generic.List<byte>();
            fd.AddRange(this.FileData);
            var fileBytes = fd.ToArray();
            if (this.Properties.Extension.Equals(".hex", System.StringComparison.OrdinalIgnoreCase) )
            {
                return FileUtility.GetHexBytes( fileBytes );
            }
            else
            {
                return fileBytes;
            }
        }
    }
}
