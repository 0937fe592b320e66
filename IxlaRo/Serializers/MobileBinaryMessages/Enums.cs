/*
 * Enum values giving the byte offsets, field sizes, flags and fixed values of the binary frames
 * exchanged with the coach. A field's length is the gap to the next field's start. For example,
 * the coach details frame has a 16-byte coach id at 1 and a 32-byte name from 17 to 49. The user
 * fields of the mobile details frame are the LinkUpdate entry offsets in SerializerIndices (16,
 * 48, 80, 144) shifted by one, because the type byte comes first.
 */
namespace IxlaRo.Serializers.MobileBinaryMessages
{
    /// <summary>
    /// Tables of the binary frames.
    /// </summary>
    public static class Enums
    {
        public enum BluetoothByteOrder { Type = 0 }

        public enum BoolValue { False = 0, True = 1 }

        public enum StringSizes { SmallString = 32, LargeString = 64 }

        /// <summary>
        /// List header [type][key i32][count i16][entry size]; entry [name 32][flags][strength u32].
        /// A single network (ManageNetwork) has its name at 1 and strength at 34.
        /// </summary>
        public enum AvailableNetworkByteOrder
        {
            Type = 0,
            /// <summary>
            /// SignalNotification and SequenceKey share the value 1, so Enum.ToString of 1 may give
            /// either name.
            /// </summary>
            SignalNotification = 1,
            SequenceKey = 1,
            /// <summary>
            /// The item count follows the 4-byte key (bytes 1 to 4) and takes bytes 5 and 6, which
            /// puts the entry size byte at 7.
            /// </summary>
            ItemsInDataSet = 5,
            NetworkInfoSize = 7,
            NetworkInfoNameStart = 1,
            NetworkInfoNameSize = 32,
            NetworkInfoStrengthStart = 34,
            /// <summary>
            /// Bit flags that can combine in one flags byte, so an entry with the value 3 is both
            /// remembered and available.
            /// </summary>
            RememberedFlag = 1,
            AvailableFlag = 2,
            ConnectedFlag = 4
        }

        public enum CameraConfigByteOrder { Type = 0, TotalInformationsByte = 1, CameraInformationStart = 2 }

        /// <summary>
        /// The 144-byte coach details frame.
        /// </summary>
        public enum CoachDetailByteOrder
        {
            Type = 0,
            CoachIdStart = 1,
            CoachNameStart = 17,
            ConfigStateStart = 49,
            HomePageStart = 50,
            MajorStart = 54,
            MinorStart = 55,
            PasscodeStart = 56,
            /// <summary>
            /// Sixteen bytes, up to Timeout1Start at 74.
            /// </summary>
            PermissionFlagsStart = 58,
            Timeout1Start = 74,
            Timeout2Start = 75,
            Timeout3Start = 76,
            Timeout4Start = 77,
            LockoutStart = 78,
            SystemStart = 79,
            SystemVersionStart = 83,
            SystemConfigurationStart = 87,
            CoachTypeStart = 91,
            CoachBuildMajorStart = 92,
            CoachBuildMinorStart = 93,
            CoachBuildMicroStart = 94,
            GroupIDStart = 95,
            CoachBuildSubMinorVersion = 111,
            SoftwareIdStart = 112,
            SoftwareVersionStart = 114,
            SoftwareConfigurationStart = 115,
            SoftwareUpdateNumberStart = 116,
            APIIndexStart = 117,
            UnderIpStart = 134,
            UnderPortStart = 138,
            UnderPermissions = 142,
            /// <summary>
            /// The last byte of the 144-byte frame (indices 0 to 143).
            /// </summary>
            UnderHasOwnerField = 143
        }

        /// <summary>
        /// CanViewCameras and HasOwner share the value 1, so a flag's name does not show which byte
        /// it is tested against.
        /// </summary>
        public enum CoachDetailFlags { CanViewCameras = 1, IsOwner = 2, HasOwner = 1 }

        /// <summary>
        /// The 181-byte mobile details frame; the user fields match a LinkUpdate user entry.
        /// </summary>
        public enum MobileDetailsByteOrder
        {
            Type = 0,
            UserIdStart = 1,
            FirstStart = 17,
            LastStart = 49,
            UserNameStart = 81,
            UserTypeStart = 145,
            ReconnectStart = 146,
            MajorStart = 147,
            MinorStart = 148,
            /// <summary>
            /// Runs from 149 to the end of the 181-byte frame, which is 32 bytes.
            /// </summary>
            MobileGUIDStart = 149
        }
    }
}
