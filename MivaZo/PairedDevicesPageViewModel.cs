/*
 * Lists the Bluetooth coaches a user can connect to, in two groups: paired devices and devices
 * found by a discovery scan. Navigating to the page subscribes to the Bluetooth server's discovery
 * and pairing events and loads the paired list. If no paired device passes the name filter, it
 * goes straight into the discovery flow, which asks for confirmation and checks Bluetooth,
 * permissions and location before scanning. Scan results arrive through OnDiscoveryComplete, and
 * newly paired devices are connected at once. Leaving the page unsubscribes both events.
 */
using SolreDor;
using SolreDor.EventArguments;
using DeviceInformation = SolreDor.DeviceInformation;
using IxlaRo;
using IxsaTec;
using MivaZo.ComponentViewModels;
using MivaZo.Helpers;
using MivaZo.Logic;
using Acr.UserDialogs;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MivaZo
{
    public class PairedDevicesPageViewModel : CoachCommunicationViewModel
    {
        /// <summary>
        /// Accepts names that start with two digits and a hyphen, followed by at least one
        /// character, another hyphen and one or more digits. There is no end anchor, so text after
        /// those digits is allowed. For example "12-AB-3" matches and "1-AB-3" does not.
        /// </summary>
        private static Regex NameFilter = new Regex(@"(^\d{2}-.+-\d+)");
        private static int MaxNameLength = 15;
        private string messageText;
        /// <summary>
        /// True only while OnNavigatedTo runs PopulateDevices on iOS. DiscoverDevices reads it
        /// before its first await, so only a discovery started by that navigation gets the
        /// half-second delay; later refreshes see false.
        /// </summary>
        private bool delayPrompt;

        #region Constructors

        public PairedDevicesPageViewModel(INavigationService navigationService,IPageDialogService dialogService)
            : base(navigationService,dialogService)
        {
            DiscoverCommand = new DelegateCommand(DiscoverDevices);

            BluetoothDevices = new CollectionManager<GroupedDeviceViewModel<AvailableDeviceViewModel>>();
            PairedDevices = new GroupedDeviceViewModel<AvailableDeviceViewModel>("Paired devices");
            DiscoveredDevices = new GroupedDeviceViewModel<AvailableDeviceViewModel>("Discovered devices");

            Title = "Connect to System";

            // Refresh reloads the paired list, and that reload falls through to discovery when no
            // paired device qualifies.
            RefreshCommand = new DelegateCommand(PopulateDevices);
        }

        #endregion Constructors

        public event EventHandler<ActionCommand> OnStatusUpdate;

        #region Properties

        public string MessageText
        {
            get => messageText;
            set => SetProperty(ref messageText, value);
        }

        public CollectionManager<GroupedDeviceViewModel<AvailableDeviceViewModel>> BluetoothDevices { get; set; }

        public DelegateCommand DiscoverCommand { get; private set; }

        public DelegateCommand RefreshCommand { get; private set; }

        public AvailableDeviceViewModel DeviceConnectingTo { get; set; }

        public override bool IsBusy
        {
            get => isBusy;

            set
            {
                if (isBusy != value)
                {
                    SetProperty(ref isBusy, value);
                }
            }
        }

        // These two properties are kept separate to allow paired devices to remain at the top of the list
        // after a new discovery is initiated.
        private GroupedDeviceViewModel<AvailableDeviceViewModel> PairedDevices { get; set; }

        private GroupedDeviceViewModel<AvailableDeviceViewModel> DiscoveredDevices { get; set; }
        #endregion Properties

        /// <summary>
        /// Rebuilds the paired group from the communication center's available devices, skipping
        /// the name filter in debug or internal staging mode. Both groups are removed from the
        /// displayed collection first, so a refresh also drops earlier discovery results. The
        /// paired group is shown again only when it has at least one entry. With none, discovery
        /// starts instead; because DiscoverDevices is async void, this call returns before the
        /// prompt is answered and leaves IsBusy set.
        /// </summary>
        public void PopulateDevices()
        {
            IsBusy = true;
            PairedDevices.Clear();
            try
            {
                IEnumerable<DeviceInformation.AvailableDevice> availableDevices = CommunicationCenter.GetInstance().GetAvailableDevices();
                
                foreach (DeviceInformation.AvailableDevice device in availableDevices)
                {
                    if (SystemSettings.DebugMode || SystemSettings.InternalStagingMode || ValidDeviceName(device.Name))
                    {
                        PairedDevices.Add(new AvailableDeviceViewModel { Device = device, Parent = this });
                    }
                }

                BluetoothDevices.Remove(DiscoveredDevices);
                BluetoothDevices.Remove(PairedDevices);
                if (PairedDevices.Count > 0)
                {
                    BluetoothDevices.Add(PairedDevices);

                    IsBusy = false;
                }
                else
                {
                    DiscoverDevices();
                }
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Invokes the status handlers with this view model as sender; with no subscribers it does
        /// nothing.
        /// </summary>
        public void RaiseOnStatusUpdate(ActionCommand message)
        {
            if (OnStatusUpdate != null)
            {
                OnStatusUpdate(this, message);
            }
        }

        /// <summary>
        /// Removes the same handlers that OnNavigatedTo adds, so repeated visits do not stack
        /// duplicate handlers. It also clears busy in case a scan was still pending.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            IsBusy = false;
            CommunicationCenter.GetInstance().BluetoothServer.DiscoveryComplete -= OnDiscoveryComplete;
            CommunicationCenter.GetInstance().BluetoothServer.PairingComplete -= HandleNewDevice;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            CommunicationCenter.GetInstance().BluetoothServer.DiscoveryComplete += OnDiscoveryComplete;
            CommunicationCenter.GetInstance().BluetoothServer.PairingComplete += HandleNewDevice;
            delayPrompt = Device.RuntimePlatform.Equals("iOS");
            PopulateDevices();
            delayPrompt = false;
        }

        /// <summary>
        /// The event sender is expected to be a connection factory, which is asked to connect to
        /// the newly paired device.
        /// </summary>
        public void HandleNewDevice(object sender, BTPairedEventArgs e)
        {
            (sender as IxlaRo.Interfaces.IConnectionFactory).Connect(e.Device, false);
        }

        public override void HandleOnAppearing()
        {
            base.HandleOnAppearing();
        }

        public override void OnConnection()
        {
            base.OnConnection();

            NavigateToPageView();
        }

        protected override async Task HandleCoachMessage(object sender, IxlaRo.MessagingStack.MessageEventArgs e)
        {
            await base.HandleCoachMessage(sender, e);
        }

        private async void NavigateToPageView()
        {
            NavigationParameters parameters = new NavigationParameters();
            // An absolute URI makes Prism reset the navigation stack, so this page is not left
            // behind to go back to.
            Uri uri = new Uri(NavigationLogic.PageViewNavigation, UriKind.Absolute);
            await NavigationService.NavigateAsync(uri, parameters);
        }

        /// <summary>
        /// Checks, in order, that Bluetooth is on, that permissions are granted and that location
        /// is enabled. Each failed check clears busy and stops; the location case first opens the
        /// enable-location page, passing this view model along. Only when all checks pass is busy
        /// set and a scan started, and its results come back through OnDiscoveryComplete.
        /// </summary>
        private async void DiscoverDevices()
        {
            // This is a workaround for a Xamarin bug that causes the activity indicator to start
            // after the loading overlay popup is dismissed.
            if (delayPrompt)
            {
                await Task.Delay(500);
            }
            string message = "Make sure that your coach is in pairing mode." + Environment.NewLine + Environment.NewLine + "When connecting, if you get a pairing request from the coach, please approve the request.";
            bool result = await UserDialogs.Instance.ConfirmAsync(message, "Pairing mode", "Continue", "Cancel");

            if (result)
            {
                // Make sure they have bluetooth enabled
                CommunicationCenter commCenter = CommunicationCenter.GetInstance();
                if (!await commCenter.BluetoothServer.IsEnabled())
                {
                    DeviceController.PromptEnableBluetooth();
                    IsBusy = false;
                    return;
                }

                if (!await commCenter.BluetoothServer.CheckPermissions())
                {
                    IsBusy = false;
                    return;
                }

                // Make sure they have location enabled
                if (!commCenter.BluetoothServer.IsLocationEnabled())
                {
                    NavigationParameters parameters = new NavigationParameters();
                    parameters.Add(ParameterKeys.FromViewModel, this);
                    Uri uri = new Uri(NavigationLogic.EnableLocationNavigation);
                    await NavigationService.NavigateAsync(uri, parameters);
                    IsBusy = false;
                    return;
                }

                IsBusy = true;
                commCenter.DiscoverDevices();
            }
            else
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Replaces the discovered group with the Bluetooth server's current results. Here only
        /// debug mode skips the name filter, whereas PopulateDevices also skips it in internal
        /// staging mode. The group is removed before it is added back, so it is not listed twice.
        /// </summary>
        private void OnDiscoveryComplete(object sender, EventArgs e)
        {
            DiscoveredDevices.Clear();
            foreach (DeviceInformation.AvailableDevice device in CommunicationCenter.GetInstance().BluetoothServer.DiscoveredDevices)
            {
                if (SystemSettings.DebugMode || ValidDeviceName(device.Name))
                {
                    DiscoveredDevices.Add(new AvailableDeviceViewModel { Device = device, Parent = this });
                }
            }
            BluetoothDevices.Remove(DiscoveredDevices);
            BluetoothDevices.Add(DiscoveredDevices);

            IsBusy = false;
        }

        public static bool ValidDeviceName(string name)
        {
            // Callers pass device names directly; a device with no name is not listed.
            if (name == null || name.Length > MaxNameLength)
            {
                return false;
            }
            return NameFilter.Match(name).Success;
        }
    }
}
