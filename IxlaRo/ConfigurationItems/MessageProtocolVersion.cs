/*
 * Holds the JSON and binary message protocol versions, each split into major and minor numbers, as
 * static readonly integers.
 */
namespace IxlaRo.ConfigurationItems
{
    public class MessageProtocolVersion
    {
        public static readonly int JsonMajorVersion = 1;
        public static readonly int JsonMinorVersion = 3;
        public static readonly int BinaryMajorVersion = 1;
        public static readonly int BinaryMinorVersion = 1;
        public MessageProtocolVersion()
        {
        }
    }
}
