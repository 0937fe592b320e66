using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Navigation;
using Prism.Services;
using SolreDor;
using IxlaRo.MessagingStack;
using IxlaRo;
using IxlaRo.MessagingStack.MessageData;
using MivaZo.ComponentViewModels;
using MivaZo.Helpers;
using System.Timers;
using Acr.UserDialogs;

namespace MivaZo
{
    /// <summary>
    /// Wi-Fi networks page logic.
    /// </summary>
    public class AvailableWifiNetworksPageViewModel : CoachCommunicationViewModel
    {
        /// <summary>
        /// Page Title
        /// </summary>
        public static readonly string WifiTitle = "Wi-Fi Access";
        /// <summary>
        /// Available networks
        /// </summary>
        public GroupedDeviceViewModel<NetworkViewModel> AvailableNetworks { get; set; }
        /// <summary>
        /// Remembered networks
        /// </summary>
        public GroupedDeviceViewModel<NetworkViewModel> RememberedNetworks { get; set; }
        /// <summary>
        /// All networks grouped for display.
        /// </summary>
        public CollectionManager<GroupedDeviceViewModel<NetworkViewModel>> Networks { get; set; }

        /// <summary>
        /// The timer for requesting networks from coach.
        /// </summary>
        Timer requestNetworksTimer;

        /// <summary>
        /// The timer which displays message relaying user couldn't connect.
        /// </summary>
        Timer noResponseTimer;

        /// <summary>
        /// How long we should wait between each request for networks (in milliseconds).
        /// </summary>
        int requestDelay = 10000;

        /// <summary>
        /// How long we should wait between environment request and response (in milliseconds).
        /// </summary>
        int responseTimeout = 40000;

        /// <summary>
        /// Indicates that we are prompting for password so we can navigate after a successful connection.
        /// </summary>
        bool promptedNavigation = false;

        /// <summary>
        /// Indicates that the chosen network is already connected and to navigate as soon as network list is recieved from coach.
        /// </summary>
        bool alreadyConnected = false;

        /// <summary>
        /// Key is the message data type.  Value is the method to process the response on the view model of this page.
        /// </summary>
        Dictionary<MessagingEnums.MessageTypes, MessageProcessor> MessageProcessors = new Dictionary<MessagingEnums.MessageTypes, MessageProcessor>();

        /// <summary>
        /// Where we should navigate after a successful prompting connection.
        /// </summary>
        string navigationDestination;

        /// <summary>
        /// Indicates if <see cref="navigationDestination"/> is an absolute navigation path.
        /// </summary>
        bool absoluteNavigation = false;

        /// <summary>
        /// The parameters to pass with navigationDestination.
        /// </summary>
        NavigationParameters navigationDetails;

        #region Constructors
        /// <summary>
        /// Sets up the two network groups, the handlers for coach replies and both timers. The
        /// timers start disabled and are only started by navigation and by ManagingNetwork.
        /// </summary>
        public AvailableWifiNetworksPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            // Grouped networks view models
            AvailableNetworks = new GroupedDeviceViewModel<NetworkViewModel>("Available Networks");
            RememberedNetworks = new GroupedDeviceViewModel<NetworkViewModel>("Remembered Networks");

            // Master collection of grouped networks
            Networks = new CollectionManager<GroupedDeviceViewModel<NetworkViewModel>>();

            // Set page title
            Title = WifiTitle;

            // Message processing methods.
            // Key is MessageType, value is method that handles it.
            // These just deal with message responses, requests are sent by the individual component view models.
            MessageProcessors.Add(MessagingEnums.MessageTypes.AvailableNetworks, UpdateDisplayedNetworks);
            MessageProcessors.Add(MessagingEnums.MessageTypes.ConnectionResult, HandleConnectionResult);

            // Set up timers.
            requestNetworksTimer = new Timer(requestDelay);
            // Polls the coach every requestDelay milliseconds (10000, so every 10 seconds) while
            // the page is shown. AutoReset keeps it repeating until it is stopped.
            requestNetworksTimer.Elapsed += RequestNetworksHandler;
            requestNetworksTimer.AutoReset = true;
            requestNetworksTimer.Enabled = false;

            // One-shot timer covering a connect or forget request. If no ConnectionResult stops it
            // within responseTimeout (40000 ms, 40 seconds), the user is told the coach did not
            // respond.
            noResponseTimer = new Timer(responseTimeout);
            noResponseTimer.Elapsed += NoResponseFromCoachHandler;
            noResponseTimer.AutoReset = false;
            noResponseTimer.Enabled = false;
        }
        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Lets us synchronize our timers between different view models of this class.
        /// </summary>
        /// <param name="operation"></param>
        public void ManagingNetwork(NetworkOperation operation, bool adjustIsBusy = true)
        {
            // Selected only pauses polling, so the list does not rebuild under the user. Connect
            // and Forget also arm the no-response timer. Finished resumes polling and clears the
            // overlay.
            switch (operation)
            {
                case (NetworkOperation.Selected):
                    requestNetworksTimer.Stop();
                    break;
                case (NetworkOperation.Forget):
                case (NetworkOperation.Connect):
                    requestNetworksTimer.Stop();

                    // Set the overlay with the appropriate message.
                    if (adjustIsBusy)
                    {
                        DeviceController.ShowLoadingOverlay(false);
                        // Sets the backing field through SetProperty instead of the IsBusy setter,
                        // so the overlay is not shown a second time.
                        SetProperty(ref isBusy, true, "IsBusy");
                    }

                    // Resetting Interval before Start makes each request get the full 40 seconds,
                    // even when the timer was already running.
                    noResponseTimer.Interval = responseTimeout;
                    noResponseTimer.Start();
                    break;
                case (NetworkOperation.Finished):
                    // Setting the interval before restarting makes the next poll come a full 10
                    // seconds after the operation finishes.
                    requestNetworksTimer.Interval = requestDelay;
                    requestNetworksTimer.Start();

                    // Hide the overlay.
                    if (adjustIsBusy)
                    {
                        DeviceController.HideLoadingOverlay();
                        SetProperty(ref isBusy, false, "IsBusy");
                    }

                    break;
                default:
                    break;
            }
        }
        #endregion Public Methods

        #region Page Activity Management Methods
        /// <summary>
        /// IsBusy was created with local OverlayHelper but is now tied into the device controller.
        /// I left the functionality of BaseViewModel in place, but it is inaccessible from here due to method of operation.
        /// </summary>
        public override bool IsBusy
        {
            // The setter drives the device loading overlay as well as the flag, so every IsBusy
            // assignment shows or hides that overlay.
            get { return isBusy; }
            set
            {
                if (value)
                {
                    DeviceController.ShowLoadingOverlay(false);
                }
                else
                {
                    DeviceController.HideLoadingOverlay();
                }

                SetProperty(ref isBusy, value, "IsBusy");
            }
        }

        /// <summary>
        /// Called when page is navigating away.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            // Polling must stop when the page leaves, or requests keep going out while another
            // page is shown.
            requestNetworksTimer.Stop();
        }

        /// <summary>
        /// Called when page is navigating to.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                base.OnNavigatedTo(parameters);

                IsBusy = true;

                // Clear all collections.
                Networks.Clear();

                // May get networks in parameters from configuration pages.
                if (parameters.ContainsKey(ParameterKeys.NavigationDestination))
                {
                    // Navigation parameters mean the page was opened to pick a network before
                    // moving on. alreadyConnected starts true and is cleared by
                    // HandleConnectionResult once a connection attempt is made here.
                    promptedNavigation = true;
                    alreadyConnected = true;

                    navigationDestination = (string)parameters[ParameterKeys.NavigationDestination];
                    // These casts throw when the destination key is present without the absolute
                    // and details keys, so callers must pass all three.
                    absoluteNavigation = (bool)parameters[ParameterKeys.NavigationAbsolute];
                    navigationDetails = (NavigationParameters)parameters[ParameterKeys.NavigationDetails];
                }
                else
                {
                    promptedNavigation = false;
                }

                // Asks for the list at once, since the repeating timer's first tick only comes
                // after 10 seconds.
                RequestNetworks();
                requestNetworksTimer.Start();
            }
            catch
            {
                // We can't read the reply from the coach.  This will be an unrecoverable error.
                throw;
            }
        }
        #endregion Page Activity Management Methods

        #region Communication Methods
        /// <summary>
        /// Called by the timer.  
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        void RequestNetworksHandler(object source, ElapsedEventArgs e)
        {
            RequestNetworks();
        }

        /// <summary>
        /// Called by the response timer.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        void NoResponseFromCoachHandler(object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread. After the timeout it refreshes the list and returns the page
            // to normal polling.
            ShowAlert("No Response", "The coach did not respond to your network request.");

            RequestNetworks();
            ManagingNetwork(NetworkOperation.Finished);
        }

        /// <summary>
        /// Sends a request for available networks to the coach.
        /// </summary>
        public void RequestNetworks()
        {
            Message networksRequest = new Message(MessagingEnums.MessageTypes.AvailableNetworks, null);
            CommunicationCenter.GetInstance().SendMessage(networksRequest);
        }

        /// <summary>
        /// Called to handle messages that should be heard by all coach communicating view models.
        /// </summary>
        /// <param name="e"></param>
        protected override async Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
            await base.HandleCoachMessage(sender, e);

            if (MessageProcessors.ContainsKey(e.Message.MessageType))
            {
                // Only AvailableNetworks and ConnectionResult messages have processors here. Other
                // message types are left to the base handler.
                MessageProcessors[e.Message.MessageType].Invoke(e);
            }
        }

        /// <summary>
        /// Handles the actual display of available networks.
        /// </summary>
        /// <param name="e"></param>
        void UpdateDisplayedNetworks(MessageEventArgs e)
        {
            // Don't let the user refresh networks during this method
            IsBusy = true;

            // Network data from coach
            List<NetworkInfo> networks = MessageSerializer.DeserializeObject<List<NetworkInfo>>(e.Message.Data);

            // Clear all collections.
            AvailableNetworks.Clear();
            // All three collections are cleared and refilled on every update, so no network stays
            // on from an earlier list.
            RememberedNetworks.Clear();
            Networks.Clear();

            // Networks will be given to us in preferred order, just push them to the grouped collections.
            // Order by connection status, strength.
            foreach (NetworkInfo network in networks.OrderByDescending(n => n.Strength).OrderByDescending(n => n.Connected))
            {
                // Add to available networks.
                if (network.Strength > 0)
                {
                    // Create the network view model.  This will handle new network vs remembered network internally.
                    AvailableNetworks.Add(new NetworkViewModel(network, this));
                }

                // Add to remembered networks
                if (network.Remembered)
                {
                    // One network can appear in both groups, once as available when Strength > 0
                    // and once as remembered.
                    RememberedNetworks.Add(new RememberedNetworkViewModel(network, this));
                }
            }


            // Send grouped networks to view.
            Networks.Add(AvailableNetworks);
            // The group order here is the order shown: available first, then remembered.
            Networks.Add(RememberedNetworks);

            IsBusy = false;

            // Any list showing a connected network triggers navigation while promptedNavigation is
            // set. That includes a network that was already connected before the user picked
            // anything.
            if (promptedNavigation)
            {
                // If the list from coach indicates we are connected and if a potential connection prompt was sent out from this view model, navigate to where destination says we should go.
                if (networks.FirstOrDefault(n => n.Connected == true) != null)
                {
                    // NavigateToDestination is async void and is not awaited. Exceptions from it
                    // are not seen by this method.
                    NavigateToDestination();
                }
            }
        }

        /// <summary>
        /// Sends user to destination specified in DI container registration for prompted connection.
        /// </summary>
        async void NavigateToDestination()
        {
            NavigationParameters navPars = new NavigationParameters();

            // Create destination URI.
            if (!string.IsNullOrEmpty(navigationDestination))
            {
                // With an empty destination nothing happens, and the user stays on this page.
                Uri destination = null;

                if (absoluteNavigation)
                {
                    destination = new Uri(navigationDestination, UriKind.Absolute);
                }
                else
                {
                    destination = new Uri(navigationDestination, UriKind.Relative);
                }

                // Add any required parameters.
                if (navigationDetails != null)
                {
                    foreach (KeyValuePair<string, object> kvp in navigationDetails)
                    {
                        navPars.Add(kvp.Key, kvp.Value);
                    }

                    // Add key to let receiving view know if we performed a connection or if we were already connected.
                    navPars.Add(ParameterKeys.AlreadyConnected, alreadyConnected);
                }

                // Let Prism handle launching the next page.
                await NavigationService.NavigateAsync(destination, navPars);
            }
        }

        /// <summary>
        /// Handles the response to a connection based on what information is contained within an <see cref="MessagingEnums.MessageTypes.ConnectionResult"/> message.
        /// </summary>
        /// <param name="e"></param>
        void HandleConnectionResult(MessageEventArgs e)
        {
            // A reply arrived, so the no-response alert must not fire.
            noResponseTimer.Stop();
            // Any reply to a connection or forget request means an action was performed from this
            // page. The destination therefore gets false for AlreadyConnected.
            alreadyConnected = false;

            // Leave networks currently connecting on updates.
            bool finishConnection = true;

            // Request networks immediately if we don't move to another page, relying on timer to do it will make a disjointed-seeming update.
            bool requestNetworks = false;

            NetworkInfo connectionResult = MessageSerializer.DeserializeObject<NetworkInfo>(e.Message.Data);

            // Receiving family for connections.
            switch (connectionResult.Action)
            {
                case (NetworkInfo.NetworkAction.Forget):
                    // After a Remove, a network still marked Remembered means the coach did not
                    // forget it.
                    if (connectionResult.Remembered)
                    {
                        // Could not remove network for some reason
                        ShowAlert("Network Removal", "Unable to remove the selected network. Please try again.");
                    }
                    else
                    {
                        // Network gone, request new list.
                        RequestNetworks();
                        // A refresh request is already out, so the overlay stays up until
                        // UpdateDisplayedNetworks clears IsBusy, and only polling is resumed.
                        requestNetworks = true;
                    }

                    break;

                case (NetworkInfo.NetworkAction.Connect):
                    
                    // Check existence first.
                    if (!connectionResult.Available)
                    {
                        ShowAlert("Network unavailable", "The selected network is not available at this time.");
                    }
                    else if (!connectionResult.Connected)
                    {
                        // If not connected, that would indicate incorrect password.
                        finishConnection = false;
                        // Finishing is skipped because Resubmit decides whether to start a new
                        // connection or finish the operation.
                        Resubmit(connectionResult);
                    }
                    else
                    {
                        // Requests network to reflect any changes that might have affected the currently connected state of networks.
                        RequestNetworks();
                        requestNetworks = true;
                    }

                    break;
                default:
                    break;
            }

            if (finishConnection)
            {
                // When a refresh was requested the overlay is left alone and the network list
                // update hides it. Otherwise Finished hides it here.
                ManagingNetwork(NetworkOperation.Finished, !requestNetworks);
            }
        }

        /// <summary>
        /// Meat and potatoes for reporting notifications from the coach to the end user.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        static void ShowAlert(string title, string message)
        {
            // The alert is started and not awaited, so the caller keeps running while the alert is
            // shown.
            UserDialogs.Instance.AlertAsync(new AlertConfig() { Title = title, Message = message });
        }

        /// <summary>
        /// Calls for a password from user to resubmit network connection request.
        /// </summary>
        /// <param name="targetNetwork"></param>
        async void Resubmit(NetworkInfo targetNetwork)
        {
            // Pass user data to network view model.
            NetworkViewModel target = AvailableNetworks.FirstOrDefault(an => an.Name == targetNetwork.Name);

            // The lookup matches by Name against the currently displayed available networks. If
            // none is found, the operation simply finishes.
            if (target != null)
            {
                // The overlay is cleared so the password prompt can be used.
                IsBusy = false;

                // Prompt for new password.
                PromptResult userResponse = await target.RequestNetworkPassword(true);

                if (userResponse.Ok)
                {
                    // Update message to read "connecting".
                    ManagingNetwork(NetworkOperation.Connect);

                    // Include user entered password.
                    targetNetwork.Password = userResponse.Value;
                    // The same NetworkInfo is sent again with the new password. The timer armed
                    // just before this covers the reply.
                    NetworkViewModel.SendConnectionRequest(targetNetwork);
                }
                else
                {
                    ManagingNetwork(NetworkOperation.Finished);
                }
            }
            else
            {
                ManagingNetwork(NetworkOperation.Finished);
            }
        }
        #endregion Communication Methods
    }
}
