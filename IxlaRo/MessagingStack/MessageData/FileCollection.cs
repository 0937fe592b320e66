/*
 * Holds a list of named files.
 */
using System.Collections.Generic;

namespace IxlaRo.MessagingStack.MessageData
{
    public class FileCollection
    {
        public List<FileInfo> Files { get; set; }

        /// <summary>
        /// Starts with an empty list so callers can add without a null check.
        /// </summary>
        public FileCollection()
        {
            this.Files = new List<FileInfo>();
        }
    }
}
