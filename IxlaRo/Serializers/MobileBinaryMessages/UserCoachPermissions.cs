/*
 * Encodes user permissions as 18 bytes: a message-type byte, the user id as a 16-byte Guid and one
 * flags byte. Decoding returns null for arrays shorter than 18 bytes, ignores any extra bytes and
 * ignores flag bits other than the lowest two.
 */
namespace IxlaRo.Serializers.MobileBinaryMessages
{
    using IxlaRo.helpers;
    using IxlaRo.MessagingStack;
    using IxlaRo.MessagingStack.MessageData;
    using System;

    public static class UserCoachPermissions
    {
        /// <summary>
        /// Adds up to 1 + 16 + 1 = 18 bytes.
        /// </summary>
        private static int MessageSize = sizeof(byte) + sizeof(byte) * 16 + sizeof(byte);

        public static UserPermissions DecodeBinary(byte[] bytes)
        {
            UserPermissions outputMessage = null;

            if (bytes.Length >= MessageSize)
            {
                // skip first byte (messageType)

                string userId = BinaryParserHelper.GetGuidFromArrayAsString(bytes, 1);

                // last byte is encoded as follows: bit[0]: HasVideoAccess, bit[1]: IsOwner
                bool hasVideoAccess = (bytes[17] & 1) == 1;
                // For example, a flags byte of 3 sets both values, and 2 sets only IsOwner.
                bool isOwner = ((bytes[17] & 2) == 2);

                outputMessage = new UserPermissions
                {
                    UserId = userId,
                    HasVideoAccess = hasVideoAccess,
                    IsOwner = isOwner
                };
            }

            return outputMessage;
        }
        public static byte[] EncodeBinary(UserPermissions permissions)
        {
            byte[] bytes = new byte[MessageSize];
            bytes[0] = (byte)MessagingStack.MessagingEnums.MessageTypes.UserCoachPermissions;

            // UserId must parse as a Guid, or the Guid constructor throws before anything is
            // encoded.
            Guid userIdGuid = new Guid(permissions.UserId);
            userIdGuid.ToByteArray().CopyTo(bytes, 1);

            // last byte is encoded as follows: bit[0]: HasVideoAccess, bit[1]: IsOwner
            bytes[17] = (byte)((permissions.HasVideoAccess ? 1 : 0) + (permissions.IsOwner ? 2 : 0));

            return bytes;
        }
    }
}
