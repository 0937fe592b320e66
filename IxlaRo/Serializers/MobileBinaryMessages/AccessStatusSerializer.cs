/*
 * Converts an access decision to and from two bytes, the message type and then 1 or 0 for access,
 * and decoding returns null for buffers under two bytes.
 */
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class AccessStatusSerializer
    {
        /// <summary>
        /// Two bytes: message type, then the access flag.
        /// </summary>
        static readonly int MessageSize = 2; // type_1 + hasAccess_1

        public static byte[] EncodeBinary(AccessStatus accessStatus)
        {
            byte[] bytes = new byte[MessageSize];

            bytes[0] = (byte)MessagingStack.MessagingEnums.MessageTypes.AccessStatus;
            bytes[1] = (byte)(accessStatus.HasAccess ? 1 : 0);

            return bytes;
        }

        public static AccessStatus DecodeBinary(byte[] data)
        {
            if (data.Length < MessageSize)
            {
                return null;
            }

            // Only bit 0 is tested, so any odd second byte means access and any even byte means
            // none.
            AccessStatus accessStatus = new AccessStatus()
            {
                HasAccess = (data[1] & 1) == 1
            };

            return accessStatus;
        }
    }
}
