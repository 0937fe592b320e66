/*
 * Encodes service mode data as a message-type byte and a state byte, followed by the end time when
 * one is set. The end time is DateTime.ToBinary written by BitConverter in the machine's byte
 * order, giving 2 or 10 bytes in all. Decoding ignores byte 0 and restores the time only when all
 * 10 bytes are present.
 */
namespace IxlaRo.Serializers.MobileBinaryMessages
{
    using IxlaRo.MessagingStack.MessageData;
    using System;

    public static class ServiceModeSerializer
    {
        /// <summary>
        /// 2 bytes without a time, 10 with the 8-byte time appended.
        /// </summary>
        private static readonly int WITHOUT_TIME_LENGTH = sizeof(byte) * 2;
        private static readonly int WITH_TIME_LENGTH = WITHOUT_TIME_LENGTH + sizeof(long);

        public static byte[] EncodeBinary(ServiceModeData serviceModeData)
        {
            bool hasUntil = serviceModeData.Until.HasValue;
            var byteLength = hasUntil ? WITH_TIME_LENGTH : WITHOUT_TIME_LENGTH;
            var bytes = new byte[byteLength];
            bytes[0] = (byte)MessagingStack.MessagingEnums.MessageTypes.ServiceMode;
            bytes[1] = (byte)serviceModeData.State;

            if (hasUntil)
            {
                var untilNum = serviceModeData.Until.Value.ToBinary();
                // ToBinary keeps the DateTime's Kind, which FromBinary restores on decoding.
                BitConverter.GetBytes(untilNum).CopyTo(bytes, 2);
            }

            return bytes;
        }

        public static ServiceModeData DecodeBinary(byte[] data)
        {
            ServiceModeData serviceModeData = null;

            // Arrays shorter than 2 bytes give null; lengths 2 to 9 give a state with Until left
            // null.
            if (data.Length >= WITHOUT_TIME_LENGTH)
            {
                serviceModeData = new ServiceModeData();
                serviceModeData.State = (ServiceModeState)data[1];

                if (data.Length >= WITH_TIME_LENGTH)
                {
                    var untilNum = BitConverter.ToInt64(data, 2);
                    serviceModeData.Until = DateTime.FromBinary(untilNum);
                }
            }

            return serviceModeData;
        }
    }
}
