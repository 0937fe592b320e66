namespace IxlaRo.MessagingStack
{
    public class MessagingEnums
    {
        /// <summary>
        /// Each value's position is the first byte of the binary encodings, for example 41 for
        /// UserCoachPermissions and 44 for ServiceMode. Add new values only at the end.
        /// </summary>
        public enum MessageTypes
        {
            Command,
            Notification,
            PageView,
            FolderStructure,
            ImageInformation,
            ProcessUpdate,
            WidgetStatus,
            VersionCheck,
            Processing,
            UpdateVBus,
            AvailableNetworkUpdate,
            CoachDeviceDetails,
            ManageNetwork,
            AvailableNetworks,
            MobileDeviceDetails,
            PairingMode,
            LinkUpdate,
            ResetOwnership,
            SelfIdentify,
            UpdateUserCoachRole,
            RemoveLinkedUser,
            CoachSoftwareUpdate,
            UpdateModuleStatusNumber,
            NewConnection,
            ChangeBluetoothName,
            NewCoachOwner,
            WidgetVisibility,
            PageStatus,
            PageLeave,
            HomePageChanged,
            Heartbeat,
            FileLoadCommand,
            StvvMessage,
            BtomFile,
            RequestCoachGuid,
            CoachGuid,
            ProgressUpdate,
            FileCheck,
            CameraConfiguration,
            VideoAvailable,
            CameraConverterConfiguration,
            UserCoachPermissions,
            AccessRequest,
            AccessStatus,
            ServiceMode,
            InternetInformation,
        }
    }
}
