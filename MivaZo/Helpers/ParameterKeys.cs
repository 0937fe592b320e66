/*
 * String keys for values passed between pages in navigation parameters. Sender and receiver must
 * use the same field for a value to be found.
 */
namespace MivaZo.Helpers
{
    public class ParameterKeys
    {
        public static readonly string UpdateCoach = "UpdateCoach";
        /// <summary>
        /// The stored key is "Selected", not "AutoConnect", so any lookup must go through this
        /// field rather than a literal copied from its name.
        /// </summary>
        public static readonly string AutoConnect = "Selected";
        public static readonly string UserInformation = "UserInformation";
        public static readonly string SendDeviceInfo = "SendDeviceInfo";
        public static readonly string SystemUpdateId = "SystemUpdateId";
        public static readonly string NavigationDestination = "NavigationDestination";
        public static readonly string NavigationAbsolute = "NavigationAbsolute";
        public static readonly string NavigationDetails = "NavigationDetails";
        public static readonly string ConfigurationStep = "ConfigurationStep";
        public static readonly string PreviousConfigurationStep = "PreviousConfigurationStep";
        public static readonly string AlreadyConnected = "AlreadyConnected";
        public static readonly string FromViewModel = "FromViewModel";
        public static readonly string CameraInformation = "CameraInformation";
        public static readonly string JustAddedCamera = "JustAddedCamera";
        public static readonly string CameraConfigInformation = "CameraConfigInformation";
    }
}
