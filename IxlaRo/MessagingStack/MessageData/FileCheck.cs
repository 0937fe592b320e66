/*
 * Describes one file by its kind, configuration, version, 16-bit CRC and a status byte.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public class FileCheck
    {
        public enum IBridgeFileTypes
        {
            FLASH,
            FC_REL,
            MEMMAP
        }
        public IBridgeFileTypes FileType { get; set; }
        public short Configuration { get; set; }
        public short Version { get; set; }
        public ushort CRC { get; set; }
        public byte Status { get; set; }
    }
}
