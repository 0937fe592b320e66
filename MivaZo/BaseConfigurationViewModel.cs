using SolreDor;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.EventArgClasses;
using MivaZo.Helpers;
using MivaZo.Logic;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;

namespace MivaZo
{
    /// <summary>
    /// Intermediary class for all coach configuration view models.
    /// </summary>
    public class BaseConfigurationViewModel : BaseViewModel
    {
        /// <summary>
        /// Indicates what stage of configuring the coach we are in.
        /// </summary>
        public ConfigurationStep ConfigStep { get; protected set; } = ConfigurationStep.Name;

        #region Class Initialisers
        /// <summary>
        /// Holds the shared state for configuration pages. Message and connection events are only
        /// hooked while the page is shown.
        /// </summary>
        public BaseConfigurationViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {

        }
        #endregion Class Initializers

        /// <summary>
        /// Inverts <see cref="IsReady"/>
        /// </summary>
        public bool IsWorking { get { return !IsReady; } }

        /// <summary>
        /// Lets us know whether we have a connection with the coach. Ready for commands when true.
        /// </summary>
        private bool isReady = true;
        public bool IsReady
        {
            get { return isReady; }
            set
            {
                // Notifications are raised only on a real change. IsWorking is derived, so it has
                // to be raised together with IsReady.
                if (isReady != value)
                {
                    isReady = value;

                    IsReadyPropertyChanges();
                }
            }
        }

        /// <summary>
        /// Allows child classes to handle when <see cref="IsReady"/> changes.
        /// </summary>
        protected virtual void IsReadyPropertyChanges()
        {
            RaisePropertyChanged(nameof(IsReady));
            RaisePropertyChanged(nameof(IsWorking));
        }

        /// <summary>
        /// Shown under each component view when not disconnected.
        /// </summary>
        private string messageLabel;
        public string MessageLabel
        {
            get { return messageLabel; }
            set
            {
                SetProperty(ref messageLabel, value, nameof(MessageLabel));
            }
        }

        /// <summary>
        /// Shown under each component and the view when the app is trying to reconnect to the coach.
        /// </summary>
        private string errorLabel;
        public string ErrorLabel
        {
            get { return errorLabel; }
            set
            {
                SetProperty(ref errorLabel, value, nameof(ErrorLabel));
            }
        }

        /// <summary>
        /// Called when navigation to this page is complete.
        /// </summary>
        /// <param name="parameters"></param>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            HandleNavigatedTo(parameters);
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            HandleNavigatedFrom(parameters);
        }

        #region Event Handlers for Class

        /// <summary>
        /// Handles the response to a disconnect or reconnect event during configuration processes.
        /// Redirects to specific error/ready/should be disconnected methods.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HandleConnectionStatusChange(object sender, ConnectionEventArgs e)
        {
            // Only Bluetooth disconnects and connects are handled. Events for other connection
            // types are ignored.
            if (e.Status == ConnectionEventArgs.ConnectionStatus.Disconnected && e.Type == ConnectionEventArgs.ConnectionType.Bluetooth)
            {
                HandleBluetoothError(e);
            }
            else if (e.Status == ConnectionEventArgs.ConnectionStatus.Connected && e.Type == ConnectionEventArgs.ConnectionType.Bluetooth)
            {
                // Android will think it is reconnected before actually stabilizing the connection.  Allow child classes to handle this.
                HandleBluetoothReconnect();
            }
        }

        /// <summary>
        /// Unless child class handles this specifically, attempts to reconnect to the coach over bluetooth.
        /// </summary>
        /// <param name="connectionInfo"></param>
        void HandleBluetoothError(ConnectionEventArgs connectionInfo)
        {
            // Restart connection attempt, the connection should eventually be reestablished.
            CommunicationCenter centralController = CommunicationCenter.GetInstance();
            // The event may carry no device. The cached device is used then, so the reconnect
            // still has a target.
            object deviceToConnectTo = connectionInfo.Device ?? SettingsAccessor.GetCachedDevice();

            if (ConfigStep != ConfigurationStep.InstallSoftware)
            {
                // Retries the reconnect after 15000 ms. Commands are blocked by clearing IsReady
                // until the reconnect handler sets it back.
                centralController.RestartReconnectBluetoothTimer(deviceToConnectTo, 15000);

                IsReady = false;
                MessageLabel = "";
                ErrorLabel = "Bluetooth connection to the coach was lost.  Re-establishing...";
            }
            else
            {
                // During software install the coach may drop the link, so it is given a longer
                // 30000 ms retry, and the page is not marked not-ready.
                HandleDisconnectDuringSoftwareInstall(deviceToConnectTo);
            }
        }

        /// <summary>
        /// Any additional actions to take upon reestablishing Bluetooth versus coach.
        /// </summary>
        protected virtual void HandleBluetoothReconnect()
        {
            ErrorLabel = "";
            if (ConfigStep == ConfigurationStep.InstallSoftware)
            {
                // We don't want to handle anything related to messages from the coach if we are installing software and the coach reconnects.
                CommunicationCenter.GetInstance().IsReconnectingToCoach = false;
            }
            else
            {
                // IsReady is not restored during software install, because messages from the coach
                // are not wanted during that step.
                IsReady = true;
            }
            
            // Device information is sent again after every reconnect, in both branches.
            CoachLogic.SendDeviceInformation(SettingsAccessor);
        }

        /// <summary>
        /// Messages from Coach handled by the particular configuration view model.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual async Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
        }


        #endregion Event Handlers for Class

        protected virtual void HandleDisconnectDuringSoftwareInstall(object deviceToConnectTo)
		{
            CommunicationCenter.GetInstance().RestartReconnectBluetoothTimer(deviceToConnectTo, 30000);
        }

        protected void HandleNavigatedTo(INavigationParameters parameters)
        {
            // This calls BaseViewModel.OnNavigatedTo directly, so derived classes can reuse these
            // steps from their own overrides without recursing.
            base.OnNavigatedTo(parameters);

            // Listen for disconnect events (when app can't maintain connection to the coach).  We will respond differently depending on callers.
            CommunicationCenter.GetInstance().OnConnectionStatusChange += HandleConnectionStatusChange;

            // Allow child classes to use CommunicationCenter instance to use messages from coach to affect actions of the calling class.
            CommunicationCenter.GetInstance().OnReceivedExternalMessage += HandleCoachMessage;

            // Subscriptions are added before the parameters are read, so they happen even when
            // parameters is null.
            if (parameters != null)
            {
                // We can receive information about our configuration state.
                if (parameters.ContainsKey(ParameterKeys.ConfigurationStep))
                {
                    ConfigStep = (ConfigurationStep)parameters[ParameterKeys.ConfigurationStep];
                }
            }
        }

        protected void HandleNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            // Each subscription must be removed here. If not, the next visit adds a second handler
            // and every event is handled twice.
            CommunicationCenter.GetInstance().OnReceivedExternalMessage -= HandleCoachMessage;
            CommunicationCenter.GetInstance().OnConnectionStatusChange -= HandleConnectionStatusChange;
        }
    }
}
