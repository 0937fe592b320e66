/*
 * Converts a Wi-Fi connect-or-forget request to and from a fixed-size frame. The frame holds the
 * type byte, a fixed-width network name, a flags byte at 33, the strength, an action byte at 38,
 * and a fixed-width password from 39. Decoding fills the network fields only from a frame that
 * reaches the action byte, and the password only from a full-size frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxlaRo.helpers;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class ManageNetwork
    {
         static readonly int UnderFlags = 33;
         static readonly int UnderAction = 38; 

        public static NetworkInfo DecodeBinary(byte[] bytes)
        {
            NetworkInfo result = new NetworkInfo();
            // A frame shorter than 39 bytes returns a NetworkInfo whose fields are left at their
            // initial values.
            if (bytes.Length >= (UnderAction + 1))
            {
                byte flags = bytes[UnderFlags];
                result.Remembered = (flags & (int)Enums.AvailableNetworkByteOrder.RememberedFlag) == (int)Enums.AvailableNetworkByteOrder.RememberedFlag;
                result.Available = (flags & (int)Enums.AvailableNetworkByteOrder.AvailableFlag) == (int)Enums.AvailableNetworkByteOrder.AvailableFlag;
                result.Connected = (flags & (int)Enums.AvailableNetworkByteOrder.ConnectedFlag) == (int)Enums.AvailableNetworkByteOrder.ConnectedFlag;
                // Any action byte other than Connect is read as Forget.
                result.Action = (bytes[UnderAction] == (int)NetworkInfo.NetworkAction.Connect ? NetworkInfo.NetworkAction.Connect : NetworkInfo.NetworkAction.Forget);
                result.Name = BinaryParserHelper.GetStringFromArray(bytes, (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameStart, (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize);
                result.Strength = BitConverter.ToUInt32(bytes, (int)Enums.AvailableNetworkByteOrder.NetworkInfoStrengthStart);
             }

            // A frame that reaches the action byte but is shorter than the full connect size
            // yields the network details without a password.
            if (bytes.Length >= (int)MessageSizes.WifiConnect_BYTES)
            {
                result.Password = BinaryParserHelper.GetStringFromArray(bytes, 39, (int)MessageSizes.NetworkPasscode);
            }
            return result;
        }

        public static byte[] EncodeBinary(NetworkInfo info)
        {
            // The frame is always the full connect size, so a Forget request still carries a
            // password field.
            byte[] payload = new byte[(int)MessageSizes.WifiConnect_BYTES];

            payload[(int)Enums.AvailableNetworkByteOrder.Type] = (byte)MessagingStack.MessagingEnums.MessageTypes.ManageNetwork;

            //Encode name
            byte[] encodedName = BinaryParserHelper.GetStringAsBytesWithSize(info.Name, (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameSize);
            encodedName.CopyTo(payload, (int)Enums.AvailableNetworkByteOrder.NetworkInfoNameStart);

            //Encode flags
            byte flags = 0;
            // Flags are built by adding the enum values, and DecodeBinary reads them back by
            // masking with the same values.
            if (info.Connected)
                flags += (int)Enums.AvailableNetworkByteOrder.ConnectedFlag;
            if (info.Available)
                flags += (int)Enums.AvailableNetworkByteOrder.AvailableFlag; 
            if (info.Remembered)
                flags += (int)Enums.AvailableNetworkByteOrder.RememberedFlag;

            payload[UnderFlags] = flags;

            //Encode Strength
            System.BitConverter.GetBytes(info.Strength).CopyTo(payload, (int)Enums.AvailableNetworkByteOrder.NetworkInfoStrengthStart);

            // The cast binds before the comparison, so an action of 0 is sent as Connect and any
            // other as Forget.
            payload[UnderAction] = (byte)info.Action == (byte)NetworkInfo.NetworkAction.Connect ? (byte)NetworkInfo.NetworkAction.Connect : (byte)NetworkInfo.NetworkAction.Forget;

            // The password field starts directly after the action byte, at offset 39.
            byte[] encodedPass = BinaryParserHelper.GetStringAsBytesWithSize(info.Password, (int)MessageSizes.NetworkPasscode);
            encodedPass.CopyTo(payload, 39);

            return payload;
        }
    }
}
