/*
 * Runs a multi-step coach setup wizard: naming the coach, joining a network, installing software,
 * installing a system, then opening the coach page. The NextStep command acts on the current
 * ConfigStep by either navigating to another page or sending a message to the coach, and UpdateUI
 * maps the step onto the completion flags and button text. A software install is asynchronous: a
 * timer resends the software message until the coach replies, and coach messages arriving in
 * HandleCoachMessage advance the step or set error text. The disconnect and reconnect overrides
 * drive Bluetooth reconnection through an escalating attempt count and a timeout that waits for
 * the coach's device details. The three timers, ReconnectionAttempts and
 * CoachIsRestartingForSoftwareInstall are shared by button clicks, message callbacks and timer
 * Elapsed handlers, which run on thread pool threads.
 */
using System;
using System.Timers;
using System.Windows.Input;
using Prism.Navigation;
using Prism.Services;
using SoldeVo;
using MivaZo.Helpers;
using MivaZo.Logic;
using IxlaRo;
using IxlaRo.ConfigurationItems;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using SolreDor;

namespace MivaZo
{
    public class CoachConfigurationPageViewModel : BaseConfigurationViewModel
    {
        /// <summary>
        /// -1 means no system is selected. The value comes from the SystemUpdateId navigation
        /// parameter, and the InstallSystem step checks for -1 to choose between sending
        /// COACH_UPDATE and navigating to FolderPage.
        /// </summary>
        public int SystemToInstall { get; protected set; } = -1;
        /// <summary>
        /// Set when an install begins in OnNextStepButtonClicked. The resend timer sends nothing
        /// while this is null, and the coach's device details are checked against its Id and Tag.
        /// </summary>
        protected SoftwareInformation SoftwareToInstall;
        /// <summary>
        /// Sent as the zip payload of every resend, alongside SoftwareToInstall.
        /// </summary>
        protected byte[] SoftwareZipFile;
        /// <summary>
        /// Passed to every serialize and deserialize call here, so outgoing and incoming message
        /// data are both handled uncompressed.
        /// </summary>
        private const bool UseCompression = false;
        /// <summary>
        /// Milliseconds between resends of the software message. The same value is the reconnect
        /// timeout for attempts 3 through 9.
        /// </summary>
        private const int SOFTWARE_SEND_INTERVAL = 5000;
        protected readonly Timer SoftwareInstallTimer;
        /// <summary>
        /// Counts reconnect timer restarts while the coach restarts for an install. It is reset in
        /// OnNavigatedTo and when an install starts, so each install begins with the longest wait.
        /// </summary>
        private int ReconnectionAttempts;
        /// <summary>
        /// Set when the coach acknowledges the software message. A later disconnect is then treated
        /// as the expected restart and not as a lost connection.
        /// </summary>
        private bool CoachIsRestartingForSoftwareInstall;
        /// <summary>
        /// Gates both the timer's fixed progress pushes and the pushes taken from the coach's
        /// ProgressUpdate messages.
        /// </summary>
        protected bool ShouldTrackProgress = true;
        protected int ProgressReportInterval = 2000;
        private readonly Timer ProgressUpdateTimer;
        /// <summary>
        /// Fixed amount sent on each progress timer tick.
        /// </summary>
        protected double ProgressAmount = 1;
        /// <summary>
        /// Time of the last reconnect timer restart. Disconnect events within 2 seconds of it are
        /// ignored, so a burst of events counts as one attempt.
        /// </summary>
        private DateTime? lastTimerRestart;
        /// <summary>
        /// Started when a Pi coach reconnects during the software step and stopped when device
        /// details arrive. If it elapses first, the install is marked failed.
        /// </summary>
        private readonly Timer CoachDetailsCheckTimer;
        //there isn't a known progress percentage from eztpms while it is downloading/installing
        //the patch files, so this represents a timeout of the whole process where the coach
        //should have sent its coach device details message by now
        private const int COACH_DETAILS_TIMEOUT = 20000;

        /// <summary>
        /// All three timers are created disabled; they run only after a click, a message or a
        /// reconnect starts them.
        /// </summary>
        public CoachConfigurationPageViewModel(INavigationService navigationService, IPageDialogService dialogService)
            : base(navigationService, dialogService)
        {
            NextStep = new Xamarin.Forms.Command(OnNextStepButtonClicked);
            SoftwareInstallTimer = new Timer(SOFTWARE_SEND_INTERVAL);
            SoftwareInstallTimer.Elapsed += SoftwareInstallTimer_Elapsed;
            // AutoReset keeps the resends going until a SOFTWARE_VERSION reply or a
            // CONFIG_STATE_FAILURE stops the timer.
            SoftwareInstallTimer.AutoReset = true;
            SoftwareInstallTimer.Enabled = false;
            // The interval is read at construction, so a subclass that changes
            // ProgressReportInterval after this point does not affect the timer.
            ProgressUpdateTimer = new Timer(ProgressReportInterval);
            ProgressUpdateTimer.Elapsed += UpdateProgress;
            ProgressUpdateTimer.AutoReset = true;
            ProgressUpdateTimer.Enabled = false;
            CoachDetailsCheckTimer = new Timer(COACH_DETAILS_TIMEOUT);
            // This handler sets the error text and stops the progress timer and this timer.
            CoachDetailsCheckTimer.Elapsed += MarkSoftwareInstallFailed;
            CoachDetailsCheckTimer.AutoReset = true;
            CoachDetailsCheckTimer.Enabled = false;
        }

        /// <summary>
        /// Resends the software info message every 5 seconds until an update is successful or
        /// the connection is lost or the system times out
        /// </summary>
        private void SoftwareInstallTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Before an install starts, SoftwareToInstall is null and an elapse sends nothing.
            if (SoftwareToInstall != null)
            {
                // Each tick builds a fresh message with the full payload. The coach replies with
                // the same SOFTWARE_VERSION type, which HandleCoachMessage uses to stop these
                // resends.
                Message sw = new Message
                {
                    Data = MessageSerializer.SerializeObject(new SoftwareUpdate
                    {
                        SoftwareInfo = this.SoftwareToInstall,
                        SoftwareUpdateZip = this.SoftwareZipFile
                    }, UseCompression),
                    MessageType = MessagingEnums.MessageTypes.SOFTWARE_VERSION
                };
                CommunicationCenter.GetInstance().SendMessage(sw);
            }
        }

        /// <summary>
        /// Sends progress updates to the coach for displaying on its progress bar
        /// </summary>
        private void UpdateProgress(object sender, ElapsedEventArgs e)
        {
            // Progress is pushed every ProgressReportInterval ms with a fixed ProgressAmount.
            // Subclasses can switch tracking off or change the amount.
            if (ShouldTrackProgress)
            {
                DeviceController.UpdateProgress(ProgressAmount);
            }
        }

        /// <summary>
        /// Updates the screen if the coach fails to send back a coach device info message after
        /// the software install which implies that the install failed
        /// </summary>
        private void MarkSoftwareInstallFailed(object sender, ElapsedEventArgs e)
        {
            // Reached only when CoachDetailsCheckTimer elapses before a CoachDeviceDetails message
            // stops it. ConfigStep stays at InstallSoftware and IsReady is set, so the user can
            // press Install Software again.
            ErrorLabel = "Software installation failed.  Please try again.";
            MessageLabel = "";
            IsReady = true;
            ProgressUpdateTimer.Stop();
            CoachDetailsCheckTimer.Stop();
            DeviceController.HideLoadingOverlay();
        }

        /// <summary>
        /// Bound to OnNextStepButtonClicked in the constructor.
        /// </summary>
        public ICommand NextStep { get; set; }

        private string model;
        /// <summary>
        /// The Model, Year and UnitNumber setters raise a change only for CanConfigure, and only
        /// when the value differs. Setting the same text again raises nothing.
        /// </summary>
        public string Model
        {
            get
            {
                return model;
            }
            set
            {
                if (model != value)
                {
                    model = value;
                    RaisePropertyChanged(nameof(CanConfigure));
                }
            }
        }

        private string year;
        public string Year
        {
            get
            {
                return year;
            }
            set
            {
                if (year != value)
                {
                    year = value;
                    RaisePropertyChanged(nameof(CanConfigure));
                }
            }
        }

        private string unitNumber;
        public string UnitNumber
        {
            get
            {
                return unitNumber;
            }
            set
            {
                if (unitNumber != value)
                {
                    unitNumber = value;
                    RaisePropertyChanged(nameof(CanConfigure));
                }
            }
        }

        /// <summary>
        /// True only when all three fields are non-empty. For example, Model "A", Year "" and
        /// UnitNumber "7" give false.
        /// </summary>
        public bool CanConfigure => !string.IsNullOrEmpty(Model) && !string.IsNullOrEmpty(Year) && !string.IsNullOrEmpty(UnitNumber);

        private bool nameStepComplete = false;
        /// <summary>
        /// The four completion flags are set to true by UpdateUI as the step advances. Only
        /// WifiStepComplete is ever cleared, by the no-internet notification.
        /// </summary>
        public bool NameStepComplete
        {
            get
            {
                return nameStepComplete;
            }
            set
            {
                SetProperty(ref nameStepComplete, value);
            }
        }

        private bool wifiStepComplete = false;
        public bool WifiStepComplete
        {
            get
            {
                return wifiStepComplete;
            }
            set
            {
                SetProperty(ref wifiStepComplete, value);
            }
        }

        private bool softwareStepComplete = false;
        public bool SoftwareStepComplete
        {
            get
            {
                return softwareStepComplete;
            }
            set
            {
                SetProperty(ref softwareStepComplete, value);
            }
        }

        private bool systemStepComplete = false;
        public bool SystemStepComplete
        {
            get
            {
                return systemStepComplete;
            }
            set
            {
                SetProperty(ref systemStepComplete, value);
            }
        }

        /// <summary>
        /// The initial text matches the Name step because UpdateUI changes nothing while the step
        /// is Name.
        /// </summary>
        private string buttonText = "Name Coach";
        public string ButtonText
        {
            get
            {
                return buttonText;
            }
            set
            {
                SetProperty(ref buttonText, value);
            }
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // Reset on every visit so an install started from this page begins with the 90-second
            // first wait.
            ReconnectionAttempts = 0;

            // If the parameter is absent, the previous SystemToInstall is kept.
            if (parameters != null && parameters.ContainsKey(ParameterKeys.SystemUpdateId))
            {
                SystemToInstall = (int)parameters[ParameterKeys.SystemUpdateId];
            }

            bool ignoreUpdates = false;
            // On return from the Wi-Fi flow with no existing connection, the button is disabled
            // and "Connecting to server" is shown until a ServerConnectedTitle notification
            // re-enables it. ignoreUpdates skips the software lookup while the coach is not yet
            // online.
            if (parameters != null && parameters.ContainsKey(ParameterKeys.PreviousConfigurationStep) && (ConfigurationStep)parameters[ParameterKeys.PreviousConfigurationStep] == ConfigurationStep.ConnectToWifi)
            {
                bool hasAlreadyConnected = false;
                if (parameters.ContainsKey(ParameterKeys.AlreadyConnected))
                {
                    hasAlreadyConnected = (bool)parameters[ParameterKeys.AlreadyConnected];
                }

                if (!hasAlreadyConnected)
                {
                    MessageLabel = "Connecting to server...";
                    IsReady = false;
                    ignoreUpdates = true;
                }
                else
                {
                    MessageLabel = "";
                }
            }

            // If the server has no software for the connected coach, the step moves past
            // InstallSoftware before UpdateUI draws it.
            if (!ignoreUpdates && ConfigStep == ConfigurationStep.InstallSoftware)
            {
                SoftwareInformation info = await SoftwareUpdatesLogic.GetCurrentSoftwareInfo(SettingsAccessor.ConnectedCoachId, SettingsAccessor.ConnectedCoachType);
                if (info == null)
                {
                    ConfigStep++;
                }
            }

            UpdateUI();
        }

        private async void OnNextStepButtonClicked()
        {
            // This defaults to true, so the Name, ConnectToWifi and final branches advance the
            // step once their awaited navigation returns. The install branches leave the advance
            // to coach messages.
            bool incrementStep = true;
            ErrorLabel = "";

            if (ConfigStep == ConfigurationStep.Name)
            {
                NavigationParameters parameters = new NavigationParameters();
                await NavigationService.NavigateAsync(NavigationLogic.CoachNameNavigationPage, parameters);
            }
            else if (ConfigStep == ConfigurationStep.ConnectToWifi)
            {
                //coach now has the name set
                MessageLabel = "Connecting to network...";
                // Bundles the parameters OnNavigatedTo reads (PreviousConfigurationStep and
                // SystemUpdateId) with the next step, then passes them, together with this page as
                // the relative destination, to the network list page.
                NavigationParameters details = new NavigationParameters();
                details.Add(ParameterKeys.PreviousConfigurationStep, ConfigStep);
                details.Add(ParameterKeys.ConfigurationStep, ConfigStep + 1);
                details.Add(ParameterKeys.SystemUpdateId, SystemToInstall);
                string destination = NavigationLogic.CoachConfigurationNavigationPage();
                NavigationParameters availableNetworkParameters = new NavigationParameters();
                availableNetworkParameters.Add(ParameterKeys.NavigationDestination, destination);
                availableNetworkParameters.Add(ParameterKeys.NavigationAbsolute, false);
                availableNetworkParameters.Add(ParameterKeys.NavigationDetails, details);
                await NavigationService.NavigateAsync(NavigationLogic.AvailableWifiNetworksNavigation, availableNetworkParameters);
            }
            else if (ConfigStep == ConfigurationStep.InstallSoftware)
            {
                IsReady = false;
                // Fetched again at click time rather than reused from the lookup in OnNavigatedTo.
                SoftwareInformation newSoftware = await SoftwareUpdatesLogic.GetCurrentSoftwareInfo(SettingsAccessor.ConnectedCoachId, SettingsAccessor.ConnectedCoachType);
                if (newSoftware != null)
                {
                    // Restarts the reconnection wait sequence for this install.
                    ReconnectionAttempts = 0;
                    SoftwareToInstall = newSoftware;
                    DeviceController.ShowLoadingOverlay(true);
                    DeviceController.UpdateProgress(1);
                    MessageLabel = "Starting software update on the coach...";
                    // The step stays at InstallSoftware until a CoachDeviceDetails message
                    // confirms the install.
                    incrementStep = false;
                    // The timer's first Elapsed fires only after one interval, so the first
                    // software message goes out about 5 seconds after the click.
                    this.SoftwareInstallTimer.Start();
                }
                else
                {
                    // No software is available, so the wizard moves straight on to InstallSystem.
                    incrementStep = true;
                    IsReady = true;
                }
            }
            else if (ConfigStep == ConfigurationStep.InstallSystem)
            {
                IsReady = false;
                // Advancing is left to a Processing message whose IsDone is true and which has no
                // notification.
                incrementStep = false;

                // With no system selected, the user is sent to FolderPage instead and the step
                // does not advance.
                if (SystemToInstall != -1)
                {
                    DeviceController.ShowLoadingOverlay(true);
                    DeviceController.UpdateProgress(1);
                    MessageLabel = "Installing system on coach...";
                    //coach might not be connected but this will push a message down to the send buffer in case it does later
                    CoachUpdate coachUpdate = new CoachUpdate { SystemId = SystemToInstall };
                    Message message = new Message();
                    message.MessageType = MessagingEnums.MessageTypes.COACH_UPDATE;
                    message.Data = MessageSerializer.SerializeObject(coachUpdate, UseCompression);
                    CommunicationCenter.GetInstance().PassDown(message);
                }
                else
                {
                    NavigationParameters parameters = new NavigationParameters();
                    parameters.Add(ParameterKeys.NavigationAbsolute, false);
                    await NavigationService.NavigateAsync(NavigationLogic.FolderPage, parameters);
                }
            }
            else
            {
                // Past InstallSystem the button opens the page view by absolute URI, and the step
                // is still incremented afterwards.
                NavigationParameters parameters = new NavigationParameters();
                Uri uri = new Uri(NavigationLogic.PageViewNavigation, UriKind.Absolute);
                await NavigationService.NavigateAsync(uri, parameters);
            }

            if (incrementStep)
            {
                ConfigStep++;
            }

            UpdateUI();
        }

        /// <summary>
        /// Each step marks every earlier step complete and sets the button text. For example,
        /// InstallSystem sets the Name, Wifi and Software flags and shows "Install System". No flag
        /// is ever cleared here, so a caller that moves back clears the flag itself.
        /// </summary>
        protected void UpdateUI()
        {
            if (ConfigStep != ConfigurationStep.Name)
            {
                if (ConfigStep == ConfigurationStep.ConnectToWifi)
                {
                    NameStepComplete = true;
                    ButtonText = "Connect to Network";
                }
                else if (ConfigStep == ConfigurationStep.InstallSoftware)
                {
                    NameStepComplete = true;
                    WifiStepComplete = true;
                    ButtonText = "Install Software";
                }
                else if (ConfigStep == ConfigurationStep.InstallSystem)
                {
                    NameStepComplete = true;
                    WifiStepComplete = true;
                    SoftwareStepComplete = true;
                    ButtonText = "Install System";
                }
                else
                {
                    NameStepComplete = true;
                    WifiStepComplete = true;
                    SoftwareStepComplete = true;
                    SystemStepComplete = true;
                    MessageLabel = "Coach configuration complete!";
                    ButtonText = "Go to Coach";
                }
            }
        }

        protected async override System.Threading.Tasks.Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
            // The base handler runs first, then this method dispatches on the message type.
            await base.HandleCoachMessage(sender, e);

            if (e.Message.MessageType == MessagingEnums.MessageTypes.CoachDeviceDetails)
            {
                // Device details affect this page only during the software step. In other steps
                // only the base handler sees them.
                if (ConfigStep == ConfigurationStep.InstallSoftware)
                {
                    CoachDetailsCheckTimer.Stop();
                    var coachDetails = MessageSerializer.DeserializeObject<CoachDeviceInformation>(e.Message.Data, UseCompression);
                    // The coach's state is stored whatever the outcome of the check below.
                    SettingsAccessor.ConnectedCoachState = coachDetails.ConfigurationState;
                    // Success requires the coach to report software and either a matching Id or a
                    // CoachBuild equal to the Tag. An Id mismatch with an equal build still counts
                    // as success.
                    if (coachDetails.SoftwareInformation != null && SoftwareToInstall != null && (coachDetails.SoftwareInformation.Id == SoftwareToInstall.Id || coachDetails.CoachBuild == SoftwareToInstall.Tag))
                    {
                        ErrorLabel = "";
                        MessageLabel = "";
                        ConfigStep++;
                        UpdateUI();
                        IsReady = true;
                    }
                    else
                    {
                        // On failure the step stays at InstallSoftware so the install can be
                        // retried.
                        MessageLabel = "";
                        ErrorLabel = "Software installation failed.";
                        UpdateUI();
                        IsReady = true;
                    }
                    // Both outcomes end the local progress ticks and the overlay.
                    ProgressUpdateTimer.Stop();
                    DeviceController.HideLoadingOverlay();
                }
            }
            else if (e.Message.MessageType == MessagingEnums.MessageTypes.SOFTWARE_VERSION)
            {
                //coach responded to the software version check on the ABTC so it's going to
                //restart and try to install the new software
                if (SettingsAccessor.ConnectedCoachType != (int)SoldeVo.Enums.Coach.CoachType.Pi)
                {
                    CommunicationCenter.GetInstance().RestartReconnectBluetoothTimer(SettingsAccessor.GetCachedDevice(), 30000);
                    CommunicationCenter.GetInstance().BluetoothServer.Disconnect(false);
                    MessageLabel = "Coach is restarting and installing software...";
                    CoachIsRestartingForSoftwareInstall = true;
                }
                //but coach returns an error if it already has that version (or it returns null) so display error
                else
                {
                    // A Pi coach replies with a SoftwareUpdate, and an Id of 0 is treated as a
                    // refusal. If the reply deserializes to null, the labels are left unchanged.
                    SoftwareUpdate update = MessageSerializer.DeserializeObject<SoftwareUpdate>(e.Message.Data, UseCompression);
                    if (update != null)
                    {
                        if (update.SoftwareInfo.Id == 0)
                        {
                            ErrorLabel = "Software installation failure.";
                            IsReady = true;
                            MessageLabel = "";
                            DeviceController.HideLoadingOverlay();
                            CoachIsRestartingForSoftwareInstall = false;
                        }
                        else
                        {
                            MessageLabel = "Coach is downloading software update and restarting...";
                            CoachIsRestartingForSoftwareInstall = true;
                        }
                    }
                }
                // Any SOFTWARE_VERSION reply stops the resends, including a refusal.
                SoftwareInstallTimer.Stop();
                if (CoachIsRestartingForSoftwareInstall && ShouldTrackProgress)
                {
                    // the download progress amount shouldn't go below where the progress timer starts it (3%)
                    DeviceController.UpdateProgress(3);
                }
            }
            else if (e.Message.MessageType == MessagingEnums.MessageTypes.Processing)
            {
                // Closes the system install: IsDone with no notification moves InstallSystem to
                // the final step, while a notification shows its message and keeps the step. This
                // branch does not check ConfigStep.
                Processing processing = MessageSerializer.DeserializeObject<Processing>(e.Message.Data, UseCompression);
                if (processing.IsDone)
                {
                    if (processing.Notification == null)
                    {
                        MessageLabel = "";
                        ConfigStep++;
                        UpdateUI();
                        IsReady = true;
                    }
                    else
                    {
                        ErrorLabel = processing.Notification.Message;
                        MessageLabel = "";
                        IsReady = true;
                    }
                    DeviceController.HideLoadingOverlay();
                }
            }
            else if (e.Message.MessageType == MessagingEnums.MessageTypes.Notification)
            {
                Notification notification = MessageSerializer.DeserializeObject<Notification>(e.Message.Data, UseCompression);
                // No internet sends the wizard back to the Wi-Fi step. WifiStepComplete is cleared
                // here because UpdateUI only sets flags to true.
                if (string.Equals(notification.Title, ApplicationMessages.NoInternetTitle))
                {
                    ErrorLabel = notification.Message;
                    MessageLabel = "";
                    WifiStepComplete = false;
                    ConfigStep = ConfigurationStep.ConnectToWifi;
                    UpdateUI();
                    IsReady = true;
                }
                else if (string.Equals(notification.Title, ApplicationMessages.ServerConnectedTitle))
                {
                    // Clears the "Connecting to server" state that OnNavigatedTo set after the
                    // Wi-Fi step.
                    MessageLabel = "";
                    ErrorLabel = "";
                    IsReady = true;
                }
                else if (!string.IsNullOrEmpty(notification.CancelText) && ConfigStep == ConfigurationStep.InstallSoftware)
                {
                    // A response of 1 lets the coach complete the update. Any other response
                    // cancels it.
                    int response = await Helpers.DialogHelper.ShowOKCancelDialog(notification, DialogService);
                    if (response == 1)
                    {
                        CommunicationCenter.GetInstance().BluetoothServer.CompleteSoftwareUpdate(true);
                    }
                    else
                    {
                        ErrorLabel = "Cancelling software update...";
                        MessageLabel = "";
                        UpdateUI();
                        CommunicationCenter.GetInstance().BluetoothServer.CompleteSoftwareUpdate(false);
                    }
                }
            }
            else if (e.Message.MessageType == MessagingEnums.MessageTypes.ProgressUpdate)
            {
                // Coach-reported progress is shown directly. Once the coach reports Complete, the
                // local timer takes over and pushes ProgressAmount every ProgressReportInterval
                // ms.
                ProgressStatusUpdate update = MessageSerializer.DeserializeObject<ProgressStatusUpdate>(e.Message.Data, UseCompression);
                if (update != null)
                {
                    if (ShouldTrackProgress)
                    {
                        DeviceController.UpdateProgress(update.ProgressAmount);
                    }

                    if (update.Complete)
                    {
                        ProgressUpdateTimer.Start();
                    }
                }
            }
            else if (e.Message.MessageType == MessagingEnums.MessageTypes.CONFIG_STATE_FAILURE)
            {
                // Every timer is stopped so that no resend, progress tick or failure timeout fires
                // after this error.
                if (SoftwareInstallTimer.Enabled)
                {
                    SoftwareInstallTimer.Stop();
                }
                if (ProgressUpdateTimer.Enabled)
                {
                    ProgressUpdateTimer.Stop();
                }
                if (CoachDetailsCheckTimer.Enabled)
                {
                    CoachDetailsCheckTimer.Stop();
                }
                DeviceController.HideLoadingOverlay();
                ErrorLabel = "The coach cannot communicate with the server.  Please power cycle the coach computer and then wait a couple of minutes for the application to reconnect to the coach.";
                MessageLabel = "";
                UpdateUI();
                // The button stays disabled because the message asks the user to power cycle the
                // coach and wait for a reconnect.
                IsReady = false;
                // A following disconnect is then handled as a lost connection, not an expected
                // restart.
                CoachIsRestartingForSoftwareInstall = false;
            }
        }

        /// <summary>
        /// Starts the timeout that waits for the coach device details message after the coach
        /// reconnects during the software installation
        /// </summary>
        protected override void HandleBluetoothReconnect()
        {
            base.HandleBluetoothReconnect();
            // The details timeout is started only for a Pi coach during the software step, after
            // the base reconnect handling.
            if (ConfigStep == ConfigurationStep.InstallSoftware && SettingsAccessor.ConnectedCoachType == (int)SoldeVo.Enums.Coach.CoachType.Pi)
            {
                CoachDetailsCheckTimer.Start();
            }
        }

        protected override void HandleDisconnectDuringSoftwareInstall(object deviceToConnectTo)
        {
            // Debounce example: after a restart at time t, a disconnect at t+1.5 s is ignored and
            // one at t+2.5 s is processed.
            if (lastTimerRestart.HasValue)
            {
                if ((DateTime.Now - lastTimerRestart.Value).TotalSeconds < 2)
                {
                    return;
                }
            }

            // Non-Pi coaches use the base class handling.
            if (SettingsAccessor.ConnectedCoachType != (int)SoldeVo.Enums.Coach.CoachType.Pi)
            {
                base.HandleDisconnectDuringSoftwareInstall(deviceToConnectTo);
                return;
            }

            if (CoachIsRestartingForSoftwareInstall)
            {
                // The first disconnect after the coach begins restarting starts the local progress
                // ticks.
                if (ReconnectionAttempts == 0)
                {
                    ProgressUpdateTimer.Start();
                }
                // The wait escalates by attempt: attempt 0 waits 90000 ms, attempts 1 and 2 wait
                // 15000 ms, and attempts 3 to 9 wait 5000 ms. That adds up to 155 s before attempt
                // 10 shows the error without restarting the timer.
                int timeout = 0;
                if (ReconnectionAttempts < 1)
                {
                    timeout = 90000;
                }
                else if (ReconnectionAttempts <= 2)
                {
                    timeout = 15000;
                }
                else if (ReconnectionAttempts < 10)
                {
                    timeout = SOFTWARE_SEND_INTERVAL;
                }
                else
                {
                    MessageLabel = "";
                    ErrorLabel = "Connection to the coach was lost during the software installation.  Please close the application and then restart it to try configuring the coach again.";
                    IsReady = true;
                    DeviceController.HideLoadingOverlay();
                }

                // The count and timestamp change only when a reconnect timer is actually
                // restarted, so after the error the count stays at 10.
                if (timeout > 0)
                {
                    CommunicationCenter.GetInstance().RestartReconnectBluetoothTimer(deviceToConnectTo, timeout);
                    ReconnectionAttempts++;
                    lastTimerRestart = DateTime.Now;
                }
            }
            else
            {
                // An unexpected disconnect disables the button and retries the reconnect every 30
                // s without counting attempts.
                IsReady = false;
                DeviceController.HideLoadingOverlay();
                ErrorLabel = "Bluetooth connection to the coach was lost.  Re-establishing...";
                MessageLabel = "";
                CommunicationCenter.GetInstance().RestartReconnectBluetoothTimer(deviceToConnectTo, 30000);
            }
        }
    }
}
