/*
 * Packs an access request into a fixed 49-byte frame and reads it back: a message-type byte, then
 * the user, group and mobile GUIDs at 16 bytes each. Decoding returns the three GUIDs as strings.
 */
using IxlaRo.helpers;
using IxlaRo.MessagingStack.MessageData;
using System;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class AccessRequestSerializer
    {
        /// <summary>
        /// The offsets follow from 16-byte GUIDs placed after the type byte: 1 + 16 = 17, 17 + 16 =
        /// 33, and 33 + 16 = 49.
        /// </summary>
        static readonly int MessageSize = 49; // (UserId_16 + GroupId_16 + MobileId_16) + type_1
        static readonly int UserIdStart = 1;
        static readonly int GroupIdStart = 17;
        static readonly int MobileIdStart = 33;

        public static byte[] EncodeBinary(AccessRequest message)
        {
            byte[] bytes = new byte[MessageSize];

            bytes[0] = (byte)MessagingStack.MessagingEnums.MessageTypes.AccessRequest;

            // Parse the guid as hex.
            System.Guid mobileId = new System.Guid(message.MobileId);
            // Each id string must parse as a GUID, because the Guid constructor throws on a null
            // or malformed string before any bytes are copied.
            System.Guid groupId = new System.Guid(message.GroupId);
            System.Guid userId = new System.Guid(message.UserId);

            // Place the access request in a single byte array since all of
            // it is required.
            userId.ToByteArray().CopyTo(bytes, UserIdStart);
            groupId.ToByteArray().CopyTo(bytes, GroupIdStart);
            mobileId.ToByteArray().CopyTo(bytes, MobileIdStart);

            return bytes;
        }

        public static AccessRequest DecodeBinary(byte[] data)
        {
            // Shorter input yields null. Longer input is accepted and the extra bytes are ignored,
            // and the type byte at index 0 is not checked here.
            if (data.Length < MessageSize)
            {
                return null;
            }

            AccessRequest accessRequest = new AccessRequest()
            {
                UserId = BinaryParserHelper.GetGuidFromArrayAsString(data, UserIdStart),
                GroupId = BinaryParserHelper.GetGuidFromArrayAsString(data, GroupIdStart),
                MobileId = BinaryParserHelper.GetGuidFromArrayAsString(data, MobileIdStart)
            };

            return accessRequest;
        }
    }
}
