namespace MivaZo.DependencyInterfaces
{
    /// <summary>
    /// Device-specific services implemented for each platform.
    /// </summary>
    public interface IDeviceController
    {
        /// <summary>
        /// Enables or disables the setting to keep the device awake when the application is active.
        /// </summary>
        /// <param name="state">If the app is active, keep the device on if this is true.  Otherwise, allow the device to go to sleep.</param>
        void SetKeepScreenOn(bool state);

        /// <summary>
        /// Shows a loading indicator on the screen.
        /// </summary>
        void ShowLoadingOverlay(bool trackProgress = false);

        /// <summary>
        /// Hides the current loading indicator from the screen.
        /// </summary>
        void HideLoadingOverlay();

        /// <summary>
        /// The adjustment is a change added to the current progress, not a new absolute value.
        /// </summary>
        void UpdateProgress(double adjustment);

        void TerminateApplication();

        /// <summary>
        /// Asks the user to turn Bluetooth on.
        /// </summary>
        void PromptEnableBluetooth();

        /// <summary>
        /// Opens the screen that allows the user to explicitly configure a WiFi connection to a network.
        /// This is used currently during the coach software installation process so that the user can set up
        /// a network configuration during the install process.  
        /// 
        /// iOS currently does not allow this explicit configuration, so the user is prompted to go to the
        /// settings application to handle this.
        /// </summary>
        void OpenWifiSettings();
    }
}
