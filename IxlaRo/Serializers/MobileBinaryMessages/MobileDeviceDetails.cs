/*
 * Converts a mobile device's user profile and device data between an object and a fixed-size
 * binary message laid out by MobileDetailsByteOrder. Decoding reads every field at its fixed
 * offset. Encoding starts from a message whose JSON data is deserialized into the device object,
 * then writes each field into a zeroed buffer of MobileInfo_BYTES length.
 */
using System;
using IxlaRo.helpers;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.Serializers;
using IxlaRo.Serializers.MobileBinaryMessages;
using SoldeVo;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class MobileDeviceDetails
    {
        /// <summary>
        /// No length check is made; the direct byte reads throw IndexOutOfRangeException if the
        /// buffer ends before their offsets.
        /// </summary>
        public static MobileDeviceInformation DecodeBinary(byte[] bytes)
        {
            MobileDeviceInformation info = new MobileDeviceInformation();
            // Names are read at fixed widths, two SmallString fields and one LargeString, matching
            // the widths the encoder writes.
            info.UserInfo = new UserProfile()
            {
                UserId = BinaryParserHelper.GetGuidFromArrayAsString(bytes, (int)Enums.MobileDetailsByteOrder.UserIdStart),
                FirstName = BinaryParserHelper.GetStringFromArray(bytes, (int)Enums.MobileDetailsByteOrder.FirstStart, 
                                                                   (int)Enums.StringSizes.SmallString),
                LastName = BinaryParserHelper.GetStringFromArray(bytes, (int)Enums.MobileDetailsByteOrder.LastStart, 
                                                                 (int)Enums.StringSizes.SmallString),
                UserName = BinaryParserHelper.GetStringFromArray(bytes, (int)Enums.MobileDetailsByteOrder.UserNameStart, 
                                                                 (int)MobileBinaryMessages.Enums.StringSizes.LargeString), // 81 + 64
                CoachRole = bytes[(int)Enums.MobileDetailsByteOrder.UserTypeStart],
            };

            // Reconnect is true only when the byte equals the True value exactly; any other byte
            // reads as false.
            info.Reconnect = bytes[(int)Enums.MobileDetailsByteOrder.ReconnectStart] == (byte)Enums.BoolValue.True;
            info.MajorMPV = bytes[(int)Enums.MobileDetailsByteOrder.MajorStart];
            info.MinorMPV = bytes[(int)Enums.MobileDetailsByteOrder.MinorStart];
            // Only the mobile id is read; the random GUID the encoder places after it is not
            // decoded.
            info.MobileDeviceId = BinaryParserHelper.GetGuidFromArrayAsString(bytes, (int)Enums.MobileDetailsByteOrder.MobileGUIDStart);

            return info;

        }

        /// <summary>
        /// Takes a whole message rather than the device object; its Data must deserialize to
        /// MobileDeviceInformation with UserInfo set.
        /// </summary>
        public static byte[] EncodeBinary(Message message)
        {
            // The payload is first turned back from JSON into the device object, so fields absent
            // there will make the GUID parses below throw.
            MobileDeviceInformation info = MessageSerializer.DeserializeObject<MobileDeviceInformation>(message.Data, false);

            // The buffer size is fixed by MobileInfo_BYTES and starts zeroed, so unwritten bytes
            // stay zero.
            byte[] payload = new byte[(int)MessageSizes.MobileInfo_BYTES];
            payload[(int)Enums.MobileDetailsByteOrder.Type] = (byte)MessagingStack.MessagingEnums.MessageTypes.MobileDeviceDetails;

            // UserId and MobileDeviceId must be strings the Guid constructor accepts, or encoding
            // throws.
            System.Guid userId = new System.Guid(info.UserInfo.UserId);
            userId.ToByteArray().CopyTo(payload, (int)Enums.MobileDetailsByteOrder.UserIdStart);

            byte[] first = BinaryParserHelper.GetStringAsBytesWithSize(info.UserInfo.FirstName, (int)Enums.StringSizes.SmallString);
            byte[] last = BinaryParserHelper.GetStringAsBytesWithSize(info.UserInfo.LastName, (int)Enums.StringSizes.SmallString);
            byte[] userName = BinaryParserHelper.GetStringAsBytesWithSize(info.UserInfo.UserName, 
                                                                                      (int)Enums.StringSizes.LargeString);

            first.CopyTo(payload, (int)Enums.MobileDetailsByteOrder.FirstStart);
            last.CopyTo(payload, (int)Enums.MobileDetailsByteOrder.LastStart);
            userName.CopyTo(payload, (int)Enums.MobileDetailsByteOrder.UserNameStart);

            payload[(int)Enums.MobileDetailsByteOrder.UserTypeStart] = (byte)info.UserInfo.CoachRole;
            payload[(int)Enums.MobileDetailsByteOrder.ReconnectStart] = info.Reconnect ?
                                                                         (byte)Enums.BoolValue.True : (byte)Enums.BoolValue.False;
            // Version parts are cast to single bytes, so values over 255 wrap.
            payload[(int)Enums.MobileDetailsByteOrder.MajorStart] = (byte)info.MajorMPV;
            payload[(int)Enums.MobileDetailsByteOrder.MinorStart] = (byte)info.MinorMPV;

            System.Guid mobileGuid = new System.Guid(info.MobileDeviceId);
            mobileGuid.ToByteArray().CopyTo(payload, (int)Enums.MobileDetailsByteOrder.MobileGUIDStart);

            // A fresh random GUID follows the mobile id, so two encodings of the same details
            // never match byte for byte.
            System.Guid.NewGuid().ToByteArray().CopyTo(payload, (int)Enums.MobileDetailsByteOrder.MobileGUIDStart + (int)SerializerIndices.GuidByteLength);
            return payload;
        }
    }
}
