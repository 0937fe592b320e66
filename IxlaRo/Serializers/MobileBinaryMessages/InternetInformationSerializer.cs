/*
 * Packs connection status into a frame: the type byte, a flags byte for internet and Azure
 * connectivity, a 4-byte IPv4 address, a 4-byte port, and a variable-length Wi-Fi name from byte
 * 10. Decoding reads the same offsets back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxlaRo.helpers;
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class InternetInformationSerializer
    {
        static readonly int BoolsByte = 1;
        static readonly int IpStart = 2;
        static readonly int PortStart = 6;
        static readonly int NameStart = 10;

        public static byte[] EncodeBinary(InternetInformation message)
        {
            // A missing or empty name is sent as a single zero byte, which keeps the frame at the
            // 11-byte minimum that DecodeBinary requires.
            byte[] nameBytes = new byte[1];  // include null terminator.
            if (!String.IsNullOrEmpty(message?.WifiName))
            {
                nameBytes = BinaryParserHelper.GetVariableLengthEncodedString(message.WifiName);
            }

            byte[] result = new byte[NameStart + nameBytes.Length];

            result[(int)Enums.BluetoothByteOrder.Type] = (byte)MessagingStack.MessagingEnums.MessageTypes.InternetInformation;
            // Bit 0 is internet and bit 1 is Azure, so both connected gives 1 + 2 = 3.
            result[BoolsByte] =
                (byte)((message.InterentConnected ? 1 : 0) +
                    (message.AzureConnected ? 2 : 0));

            //IP Address
            byte[] ip = message.IpAddress != null && message.IpAddress.Length == 4 ? message.IpAddress : new byte[4];
            ip.CopyTo(result, IpStart);

            //Port
            BitConverter.GetBytes(message.Port).CopyTo(result, PortStart);

            //Name
            nameBytes.CopyTo(result, NameStart);

            return result;
        }

        public static InternetInformation DecodeBinary(byte[] data)
        {
            InternetInformation result = null;
            // Frames under 11 bytes, the header plus one name byte, return null.
            if (data.Length >= (NameStart + 1))
            {
                result = new InternetInformation();
                result.InterentConnected = (data[BoolsByte] & 1) == 1;
                result.AzureConnected = (data[BoolsByte] & 2) == 2;

                result.IpAddress = MessageSerializer.DecodeIpAddress(data, IpStart);

                result.Port = BitConverter.ToInt32(data, PortStart);
                result.WifiName = BinaryParserHelper.GetVariableLengthDecodedString(data, NameStart);
            }

            return result;
        }
    }
}
