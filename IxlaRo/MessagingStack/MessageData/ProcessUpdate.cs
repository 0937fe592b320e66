namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// Object to pass information when transmission of a
    /// step is complete
    /// </summary>
    public class ProcessUpdate
    {
        /// <summary>
        /// Types of processes the coach will need to make 
        /// for the front end.
        /// </summary>
        public enum ProcessType
        {
            FolderStructure,
            ImageInfo,
            ImageFiles,
        }
        /// <summary>
        /// The process that something is complete 
        /// </summary>
        public ProcessType Process { get; set; }
        /// <summary>
        /// Used by back end to determine if the front end
        /// was able to process update.
        /// </summary>
        public bool Success { get; set; }
    }
}
