/*
 * Encodes whether the device should prompt for Wi-Fi as a one- or two-byte frame, and decodes it
 * into a ready-made prompt notification with Yes and No thanks choices. The second byte exists,
 * and is set to 1, only when a prompt is wanted.
 */
using IxlaRo.helpers;
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class AvailableNetworks
    {
        public static Notification DecodeBinary(byte[] bytes)
        {
            Notification result = null;
            // A one-byte frame, or a signal byte other than 1, produces null, meaning no prompt.
            if (bytes.Length > 1)
            {
                bool showNotification = bytes[(int)Enums.AvailableNetworkByteOrder.SignalNotification] == 1;
                if (showNotification)
                {
                    result = new Notification()
                    {
                        Title = Notification.WifiRequiredTitle,
                        Message = Notification.WifiRequiredMsg,
                        OkText = "Yes",
                        CancelText = "No thanks"
                    };
                }
            }
            return result;
        }

        public static byte[] EncodeBinary(bool signalNotification)
        {
            byte[] result = null;
            if (signalNotification)
            {
                result = new byte[2];
                result[(int)Enums.AvailableNetworkByteOrder.SignalNotification] = 1;
            }
            else
            {
                // No prompt is sent as the type byte alone, which DecodeBinary reads back as null.
                result = new byte[1];
            }
            result[(int)Enums.AvailableNetworkByteOrder.Type] = (byte)MessagingStack.MessagingEnums.MessageTypes.AvailableNetworks;

            return result;
        }
    }
}
