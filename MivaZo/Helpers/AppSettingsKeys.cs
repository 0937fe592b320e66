/*
 * Defines a fixed set of public string values, as static readonly fields, used as keys and key
 * prefixes for stored application settings. The class holds nothing else and reads or writes no
 * store itself.
 */
namespace MivaZo.Helpers
{
    public static class AppSettingsKeys
    {
        /// <summary>
        /// These five values end in a hyphen and are named as prefixes, unlike the whole keys that
        /// follow.
        /// </summary>
        public static readonly string PageKeyPrefix = "page-";
        public static readonly string TimeoutTimerPrefix = "timeout-";
        public static readonly string LockoutTimerPrefix = "lockout-";
        public static readonly string BluetoothPinPrefix = "bluetoothpin-";
        public static readonly string BluetoothDevicePrefix = "bluetoothdevice-";

        public static readonly string UsernameKey = "Username";
        public static readonly string PasswordKey = "Password";
        public static readonly string CoachRoleKey = "CoachRole";
        public static readonly string UserInfoKey = "UserInformation";

        public static readonly string SystemIDKey = "SystemId";
        public static readonly string SystemVideoKey = "SystemVideo";
        public static readonly string UIIDKey = "UIId";
        public static readonly string UINameKey = "UIName";
        public static readonly string CoachNameKey = "CoachName";
        public static readonly string CoachStateKey = "CoachState";
        public static readonly string CoachBuildKey = "CoachBuild";
        public static readonly string CoachApiKey = "CoachApi";
        public static readonly string GroupIdKey = "GroupId";
        public static readonly string CoachIdKey = "CoachId";
        public static readonly string CoachTypeKey = "CoachType";
        public static readonly string MobileIdKey = "MobileId";
        public static readonly string BootPageKey = "BootPage";
        public static readonly string HomePageKey = "HomePage";
        public static readonly string IdSetupPageKey = "IdSetupPage";
        public static readonly string FeatureCodePageKey = "FeatureCodePage";
        public static readonly string PasscodeKey = "Passcode";
        /// <summary>
        /// Unlike the other keys, these two values repeat their field names in full, including the
        /// word Key, so their stored form differs from entries such as CoachApi.
        /// </summary>
        public static readonly string CoachMajorMPVBinaryKey = "CoachMajorMPVBinaryKey";
        public static readonly string CoachMinorMPVBinaryKey = "CoachMinorMPVBinaryKey";
    }
}
