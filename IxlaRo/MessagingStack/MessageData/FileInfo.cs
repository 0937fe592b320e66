/*
 * Pairs a file name with its raw bytes.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class FileInfo
    {
        /// <summary>
        /// Both values are stored as given; the array is kept by reference, not copied.
        /// </summary>
        public FileInfo(string name, byte[] data)
        {
            this.FileName = name;
            this.FileData = data;
        }
        
        #region Attributes

        public string FileName { get; set; }
        
        public byte[] FileData { get; set; }
        
        #endregion
    }
}
