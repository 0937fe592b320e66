namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// Object to pass coach update information
    /// </summary>
    public class CoachUpdate
    {
        /// <summary>
        /// Byte array of the JSON for the folder structure
        /// </summary>
        public byte[] FolderJson { get; set; }
        /// <summary>
        /// byte array of the Json for the images
        /// </summary>
        public byte[] ImageJson { get; set; }
        /// <summary>
        /// byte array of the image files
        /// </summary>
        public byte[] ImageFiles { get; set; }
        public int SystemId { get; set; }
    }
}
