/*
 * Names a file, holds its bytes and tags it with a type.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class BtomFile
    {
        /// <summary>
        /// FullCoach_FPGA_Harness takes FW's value, so the two cannot be told apart once set.
        /// </summary>
        public enum BtomFileTypes
        {
            BIN,
            FW,
            FullCoach_FPGA_Harness = FW
        };
        /// <summary>
        /// Stores the values as given; the byte array is kept by reference, not copied.
        /// </summary>
        public BtomFile(string name, byte[] data, BtomFileTypes type)
        {
            this.FileName = name;
            this.FileData = data;
            this.FileType = type;
        }
        public string FileName
        {
            get;
            set;
        }
        public BtomFileTypes FileType
        {
            get;
            set;
        }
        public byte[] FileData
        {
            get;
            set;
        }
    }
}
