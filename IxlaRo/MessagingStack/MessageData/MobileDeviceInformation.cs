/*
 * Describes a mobile device: Bluetooth address, identifier, user profile, reconnect flag and
 * version numbers.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    using SoldeVo;

    public class MobileDeviceInformation
    {
        public string BluetoothMacAddress { get; set; }
        public string MobileDeviceId { get; set; }
        public UserProfile UserInfo { get; set; }
        public bool Reconnect { get; set; }

        public int MajorMPV { get; set; }
        public int MinorMPV { get; set; }

        /// <summary>
        /// Default to 0, so a sender that never sets these reads as binary version 0.0.
        /// </summary>
        public int MajorMPVBinary { get; set; } = 0;
        public int MinorMPVBinary { get; set; } = 0;
    }
}
