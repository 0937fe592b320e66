/*
 * Drives the page screen that shows coach-defined pages built from widgets. Page layouts are
 * stored as JSON strings that SettingsAccessor returns. NavigateToPage deserializes one, takes the
 * widget view models from the static CachedWidgets cache that CacheWidgets filled, wires them into
 * groups, sync groups and overlays, and then asks the coach for the page's status.
 * HandleCoachMessage routes incoming coach messages to matching widgets through
 * HandleCommandFromCoach: commands, page status, packed register values, processing updates,
 * feature-code results and video availability. Visibility flags from the coach details sit in a
 * static 256-entry array shared by every instance, and a page timeout timer and a feature-code
 * wait timer run alongside the shown page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Logging;
using System.Diagnostics;
using System.Linq;
using IxlaRo.MessagingStack;
using Newtonsoft.Json;
using SolreDor;
using MivaZo.ComponentViewModels.Widgets;
using MivaZo.Helpers;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.ConfigurationItems;
using System.Threading.Tasks;
using MivaZo.Logic;
using SoldeVo;
using Page = SoldeVo.Page;
using Image = SoldeVo.Image;
using IxsaTec.Settings;
using Prism.Navigation;
using Prism.Services;
using static IxsaTec.Util.ThreadRunnerAccess;
using IxsaTec.Helpers;
using SoldeVo.Enums;
using IxlaRo;
using System.IO;
using MivaZo.DependencyInterfaces;
using IxsaTec.Settings.EventArguments;

namespace MivaZo
{
    /// <summary>
    /// Builds on CoachCommunicationViewModel and overrides its hooks for connection, navigation,
    /// coach details, coach messages, error dialogs and cache clearing.
    /// </summary>
    public class PageViewViewModel : CoachCommunicationViewModel
    {
        public static readonly string AutoLoadParam = "autoload";

        /// <summary>
        /// Static cache keyed by widget Id and shared across instances. CacheWidgets adds entries
        /// and LoadCachedWidget reads them by indexer, so every widget on a page must be cached
        /// before BuildWidgets runs, or that lookup throws.
        /// </summary>
        public static Dictionary<int, WidgetViewModel> CachedWidgets = new Dictionary<int, WidgetViewModel>();
        public static Dictionary<int, GroupWidgetViewModel> CachedWidgetGroups = new Dictionary<int, GroupWidgetViewModel>();
        /// <summary>
        /// Four blocks of 64 flags; GetWidgetVisibilityIndex folds the four raw code ranges into
        /// slots 0 to 255.
        /// </summary>
        public static int NumberOfConfigurableWidgets = 256;// (0x40 * 4) hard coded = max number of widge visibility flags
        public static bool[] WidgetVisibility = new bool[NumberOfConfigurableWidgets];
        /// <summary>
        /// Special Page.TimeoutAction value. When it fires, NavigateOnTimeout turns keep-screen-on
        /// off instead of navigating, and NavigateToPage keeps the screen on only for pages whose
        /// timeout action equals it.
        /// </summary>
        private static int sleepPageTimeoutAction = 0xFF11;
        /// <summary>
        /// Set to true by HandleWidgetVisibilityChange before the page is rebuilt.
        /// </summary>
        public static bool IsCacheUpdate { get; set; }
        /// <summary>
        /// Milliseconds to wait for a LoadFeatureCode reply before FeatureCodeWaitTimeElapsed gives
        /// up and restores the page.
        /// </summary>
        private static readonly int FeatureCodeWaitTime = 5000; // 5 sec
        /// <summary>
        /// Minimum display time for the processing screen. When a feature-code reply arrives sooner
        /// than this, the handler delays by this full amount, not by the remainder.
        /// </summary>
        private static readonly int MESSAGE_DELAY_TIME = 2 * 1000; // 2 sec

        /// <summary>
        /// Maps a raw visibility code to a slot in WidgetVisibility. Codes 0 to 63 stay as they
        /// are; 256 to 319, 512 to 575 and 768 to 831 become 64 to 127, 128 to 191 and 192 to 255.
        /// For example, 300 gives 300-256+64 = 108 and 800 gives 224. Values such as 64 or 100
        /// return -1, and negative input passes the first test unchanged, which callers then reject
        /// as negative.
        /// </summary>
        public static int GetWidgetVisibilityIndex(int visible)
        {
            if (visible < 64)
            {
                return visible;
            }

            if (visible >= 256 && visible < 320)
            {
                return visible - 256 + 64;
            }

            if (visible >= 512 && visible < 576)
            {
                return visible - 512 + 128;
            }

            if (visible >= 768 && visible < 832)
            {
                return visible - 768 + 192;
            }
            return -1;
        }
        /// <summary>
        /// Reads the flag for a raw code. eEPromBitInvert flips the stored flag, so a slot holding
        /// false reads as visible when inversion is requested.
        /// </summary>
        public static bool GetWidgetVisibility(int visible, bool eEPromBitInvert)
        {
            int index = GetWidgetVisibilityIndex(visible);
            // Codes that map to no slot read as hidden even when inversion is requested, because
            // this return comes before the inversion.
            if(index > NumberOfConfigurableWidgets || index < 0)
            {
                return false;
            }

            if (!eEPromBitInvert)
            {
                return WidgetVisibility[index];
            }
            return !WidgetVisibility[index];
        }
        /// <summary>
        /// Toggles the stored flag in place; codes outside the four ranges are ignored.
        /// </summary>
        public static void InvertWidgetVisibility(int visible)
        {
            int index = GetWidgetVisibilityIndex(visible);
            if (index > NumberOfConfigurableWidgets || index < 0)
            {
                return;
            }

            WidgetVisibility[index] = !WidgetVisibility[index];
        }
        /// <summary>
        /// Backing field for BackgroundColor; the IsUpdating setter switches it between White and
        /// Black.
        /// </summary>
        private string pageColor = "Black";
        private string updateTitle = "Updating";
        /// <summary>
        /// Set to LoadFeatureCode while a feature-code request is outstanding. A LoadFeatureCode
        /// reply is acted on only while this matches, and both the reply and the wait timeout put
        /// it back to Undefined.
        /// </summary>
        private IxlaRo.MessagingStack.MessagingEnums.MessageTypes messageToWaitFor = MessagingEnums.MessageTypes.Undefined;
        /// <summary>
        /// Page number to reload after a feature-code request finishes or times out. -1 means none,
        /// and it returns to -1 after use.
        /// </summary>
        private int pageToNavigateBackTo = -1;

        /// <summary>
        /// Subscribes to role and permission change events, so widgets on the current page get
        /// their IsEnabled re-evaluated when either changes.
        /// </summary>
        public PageViewViewModel(INavigationService navigationService, IPageDialogService dialogService) :
            base(navigationService, dialogService)
        {
            // Widgets must exist before anything sets Page, because the Page setter clears it on
            // null.
            Widgets = new SmartCollection<WidgetViewModel>();
            SettingsAccessor.OnCoachRoleChange += HandleOwnerStatusChange;
            SettingsAccessor.OnUserPermissionChange += HandlePermissionChange;
        }

        /// <summary>
        /// Setting the page raises Title. A null value clears the widgets and stops the timeout
        /// timer, which is how DisplayProcessingScreen empties the view. A non-null value refreshes
        /// the background.
        /// </summary>
        public Page Page
        {
            get => page;
            set
            {
                SetProperty(ref page, value);
                OnPropertyChanged(() => Title);

                if (value == null)
                {
                    Widgets.Clear();
                    StopPageTimeoutTimer();
                }
                else
                {
                    Image localImage = value.GetBackgroundImage();
                    // BackgroundImage and BackgroundBounds are notified only for the first image
                    // or for a new Id, so moving between pages that share a background raises
                    // nothing.
                    if (backgroundImage == null || localImage.Id != backgroundImage.Id)
                    {
                        backgroundImage = localImage;
                        OnPropertyChanged(() => BackgroundImage);
                        OnPropertyChanged(() => BackgroundBounds);
                    }
                }
            }
        }

        public string Title
        {
            get
            {
                if (Page != null)
                {
                    return Page.Name;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged, unlike the
        /// SetProperty-based properties.
        /// </summary>
        public string UpdateTitle
        {
            get => updateTitle;
            set
            {
                updateTitle = value;
                OnPropertyChanged(() => UpdateTitle);
            }
        }

        public string BackgroundColor
        {
            get => pageColor;
            set => SetProperty(ref pageColor, value);
        }

        /// <summary>
        /// Resolves the stored image's FileName against FileIO.Root. With no page or no image, it
        /// yields a file source built from an empty path.
        /// </summary>
        public ImageSource BackgroundImage
        {
            get
            {
                ImageSource source = ImageSource.FromFile(string.Empty);
                if (Page != null && backgroundImage != null)
                {
                    source = ImageSource.FromFile(Path.Combine(FileIO.Root, backgroundImage.FileName));
                    return source;
                }
                return source;
            }
        }

        /// <summary>
        /// Layout rectangle with X of .5 and the image's own width and height, or all zeros when
        /// there is nothing to show.
        /// </summary>
        public Rectangle BackgroundBounds
        {
            get
            {
                if (Page == null || backgroundImage == null)
                {
                    return new Rectangle(0, 0, 0, 0);
                }
                return new Rectangle(.5, 0, backgroundImage.Width, backgroundImage.Height);
            }
        }

        /// <summary>
        /// View models bound to the current page; BuildWidgets replaces the whole contents in one
        /// Reset call.
        /// </summary>
        public SmartCollection<WidgetViewModel> Widgets { get; set; }

        private Page page;
        private Image backgroundImage;
        /// <summary>
        /// Counts consecutive NavigateToPage calls that found no stored page. Misses at counts 0, 1
        /// and 2 show "Interface Missing", clear the cache and resend device info; from the fourth
        /// miss on, only the give-up alert shows. A successful navigation resets it to zero.
        /// </summary>
        private int failedNavigations = 0;
        private string userMessage;

        private bool isUpdating;
        /// <summary>
        /// Taken from the AutoConnect navigation parameter (true when absent) and consumed by the
        /// next HandleOnAppearing.
        /// </summary>
        private bool attemptConnection;

        /// <summary>
        /// Runs while a page with a timeout is shown and calls NavigateOnTimeout when it fires;
        /// ResetTimeout restarts it.
        /// </summary>
        private CustomTimer pageTimeoutTimer;
        /// <summary>
        /// Started by SendMessageAndWaitForResponse; when it fires it calls
        /// FeatureCodeWaitTimeElapsed, and a reply cancels it first.
        /// </summary>
        private CustomTimer FeatureCodeWaitTimer;

        public string UserMessage
        {
            get => userMessage;
            set => SetProperty(ref userMessage, value);
        }

        /// <summary>
        /// White background while the processing screen shows and Black otherwise; the colour is
        /// set before isUpdating changes.
        /// </summary>
        public bool IsUpdating
        {
            get => isUpdating;
            set
            {
                if (value)
                {
                    BackgroundColor = "White";
                }
                else
                {
                    BackgroundColor = "Black";
                }
                SetProperty(ref isUpdating, value);
            }
        }

        /// <summary>
        /// Reset to false on each navigation and set from the local network check result in
        /// HandlePostNetworkCheckUI.
        /// </summary>
        public bool HasLocalVideoAccess { get; set; }

        /// <summary>
        /// After the base connection handling, picks one follow-up. If a coach operation is still
        /// processing, it redisplays the processing screen. A fresh connection sends device
        /// information. On a reconnect, it re-requests the current page's status, or loads the boot
        /// page when no page is shown.
        /// </summary>
        public override void OnConnection()
        {
            base.OnConnection();

            // While processing, the view stays on the processing screen and no page status is
            // requested.
            if (BaseViewModel.IsProcessing)
            {
                DisplayProcessingScreen(ProcessingMessage);
                return;
            }

            if (!CommunicationCenter.GetInstance().IsReconnectingToCoach)
            {
                CoachLogic.SendDeviceInformation(SettingsAccessor);
            }
            else if (Page != null)
            {
                SendCurrentPage();
            }
            else
            {
                NavigateToPage(SettingsAccessor.BootPageId);
            }
        }

        /// <summary>
        /// Creates a view model for each widget on the page that is not yet cached, calls
        /// UpdateWidgetState on it and stores it by Id. Returns true only when this call newly
        /// cached a video widget, which tells the caller a network check is needed.
        /// </summary>
        public static bool CacheWidgets(Page page)
        {
            bool needsTCPClientChecked = false;
            List<InputLinkedButtonWidgetViewModel> linkedButtons = new List<InputLinkedButtonWidgetViewModel>();
            NumericWidgetViewModel inputDisplayRegister = null;
            foreach (BaseWidget baseWidget in page.BaseWidgets)
            {
                if (!CachedWidgets.ContainsKey(baseWidget.Id))
                {
                    WidgetViewModel newModel = null;
                    switch (baseWidget.BaseWidgetTypeId)
                    {
                        case (int)BaseWidgetType.Types.Button:
                            ButtonWidget model = baseWidget as ButtonWidget;
                            // Buttons whose actionOrPage lies from KEYPAD_0 to FEATURE_CODE_LOAD
                            // type into a numeric display, so they are collected and linked after
                            // the loop.
                            if (model.actionOrPage >= GlobalConfig.KEYPAD_0 && model.actionOrPage <= GlobalConfig.FEATURE_CODE_LOAD)
                            {
                                newModel = new InputLinkedButtonWidgetViewModel(model);
                                linkedButtons.Add((InputLinkedButtonWidgetViewModel)newModel);
                            }
                            else
                            {
                                newModel = new ButtonWidgetViewModel(model);
                            }
                            break;
                        case (int)BaseWidgetType.Types.Image:
                            newModel = new ImageWidgetViewModel(baseWidget);
                            break;
                        case (int)BaseWidgetType.Types.Graph:
                            GraphWidget graphWidget = baseWidget as GraphWidget;
                            // The graph's lockout time is read from app settings through the
                            // widget's lockOutTimerId.
                            int lockOutTime = DependencyService.Get<IAppSettingsAccess>().GetLockoutTimer(graphWidget.lockOutTimerId);
                            newModel = new GraphWidgetViewModel(graphWidget, lockOutTime);
                            break;
                        case (int)BaseWidgetType.Types.Numeric:
                            inputDisplayRegister = new NumericWidgetViewModel(baseWidget);
                            newModel = inputDisplayRegister;
                            break;
                        case (int)BaseWidgetType.Types.Overlay:
                            newModel = new OverlayWidgetViewModel(baseWidget as OverlayWidget);
                            break;
                        case (int)BaseWidgetType.Types.Video:
                            needsTCPClientChecked = true;
                            newModel = new VideoWidgetViewModel(baseWidget);
                            break;
                        default:
                            break;
                    }
                    newModel.UpdateWidgetState();
                    CachedWidgets.Add(baseWidget.Id, newModel);
                }
            }

            // Linking uses the numeric widget created in this same call; if several were created,
            // the last one wins, and numerics cached earlier are not considered.
            if (linkedButtons.Count > 0 && inputDisplayRegister != null)
            {
                foreach (InputLinkedButtonWidgetViewModel vm in linkedButtons)
                {
                    vm.InputRegister = inputDisplayRegister;
                }
            }

            return needsTCPClientChecked;
        }

        /// <summary>
        /// Sends device info when the SendDeviceInfo parameter is true, and records whether the
        /// next appearance should try to connect.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            if (parameters.ContainsKey(ParameterKeys.SendDeviceInfo) && (bool)parameters[ParameterKeys.SendDeviceInfo])
            {
                CoachLogic.SendDeviceInformation(SettingsAccessor);
            }

            // A missing AutoConnect means connect; only an explicit false suppresses it.
            attemptConnection = !parameters.ContainsKey(ParameterKeys.AutoConnect) || (bool)parameters[ParameterKeys.AutoConnect];
        }

        /// <summary>
        /// Stopping the timeout on leave keeps NavigateOnTimeout from firing for a page no longer
        /// shown.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            StopPageTimeoutTimer();
        }

        public override void HandleOnDisappearing()
        {
            base.HandleOnDisappearing();

            HandleWidgetsOnLeave();
        }

        private void HandleWidgetsOnLeave()
        {
            // page will be gone, tell
            // widgets that we're going away
            foreach (WidgetViewModel widget in Widgets)
            {
                widget.HandleDisappearing();
            }
        }

        /// <summary>
        /// The first appearance after a navigation that asked for connection shows busy. It then
        /// runs OnConnection on an existing link, or starts auto-connect to the cached device
        /// address, doing nothing further when no address is cached. Later appearances connect only
        /// when offline and no reconnect is running, then load the boot page.
        /// </summary>
        public override void HandleOnAppearing()
        {
            base.HandleOnAppearing();

            // Either the internet or the Bluetooth transport counts as connected.
            bool isConnected = CommunicationCenter.GetInstance().IsInternetConnected || CommunicationCenter.GetInstance().IsBluetoothConnected;

            if (attemptConnection)
            {
                // Cleared at once, so later appearances take the else branch.
                attemptConnection = false;
                IsBusy = true;
                if (isConnected)
                {
                    OnConnection();
                    return;
                }
                string ip = SettingsAccessor.GetCachedDevice();
                if (string.IsNullOrEmpty(ip))
                {
                    return;
                }

                CommunicationCenter.GetInstance().StartAutoConnect(ip, true);
            }
            else
            {
                // A reconnect already under way (the app's restart after the sleep disconnect)
                // makes the link; a second connect would open another one.
                if (!isConnected && !CommunicationCenter.GetInstance().IsReconnectingToCoach)
                {
                    string ip = SettingsAccessor.GetCachedDevice();
                    if (!string.IsNullOrEmpty(ip))
                    {
                        CommunicationCenter.GetInstance().StartAutoConnect(ip, true);
                    }
                }
                NavigateToPage(SettingsAccessor.BootPageId);
            }
        }

        /// <summary>
        /// Runs when the page timer fires. A negative action or the configuration page id is
        /// ignored, the sleep action turns keep-screen-on off, and any other value is a page id to
        /// navigate to.
        /// </summary>
        public void NavigateOnTimeout()
        {
            StopPageTimeoutTimer();
            if (Page.TimeoutAction < 0 || page.TimeoutAction == GlobalConfig.ConfigurationPageId)
            {
                return;
            }
            if (Page.TimeoutAction == sleepPageTimeoutAction)
            {
                DeviceController.SetKeepScreenOn(false);
            }
            else
            {
                NavigateToPage(Page.TimeoutAction);
            }
        }

        /// <summary>
        /// Loads a stored page by id. On success it stops the old timer and tells current widgets
        /// they are leaving. It then deserializes the page, checks the local network if video is
        /// present, and builds widgets from the cache. Finally it resets graphs, requests the page
        /// status, sets keep-screen-on and starts the page timeout. A missing page shows an alert
        /// instead, as counted by failedNavigations.
        /// </summary>
        public void NavigateToPage(int pageId)
        {
            HasLocalVideoAccess = false;
            string controlPage = SettingsAccessor.GetPage(pageId);
            if (string.IsNullOrEmpty(controlPage))
            {
                if (failedNavigations > 2)
                {
                    DialogService.DisplayAlertAsync("Error!", "The interface for the coach cannot be loaded currently.  Please close the application and try again.", "Ok");
                }
                else
                {
                    //show message about navigation failure then return below you want to process a download request
                    DialogService.DisplayAlertAsync("Interface Missing", "The interface for the coach needs to be updated; working on that now.", "Ok");
                    ClearCache();
                    CoachLogic.SendDeviceInformation(SettingsAccessor);
                }
                failedNavigations++;
                return;
            }

            // clear any old stuff
            StopPageTimeoutTimer();
            // IsBusy stays set until BuildWidgets finishes and clears it.
            IsBusy = true;

            // cell out to clear current widgets
            HandleWidgetsOnLeave();

            // Assigning Page here also raises Title and may refresh the background through the
            // setter.
            Page = JsonConvert.DeserializeObject<Page>(controlPage, new PageJsonConverter());
            bool needsTCPClientChecked = false;
            // A single video widget is enough to trigger the local network check.
            foreach (BaseWidget baseWidget in Page.BaseWidgets)
            {
                if (baseWidget.BaseWidgetTypeId == (int)BaseWidgetType.Types.Video)
                {
                    needsTCPClientChecked = true;
                    break;
                }
            }
            if (needsTCPClientChecked)
            {
                IxlaRo.MessagingStack.MessageData.InternetInformation internetInfo = CommunicationCenter.GetInstance().CoachInternetInformation;
                // With a connected coach and a known IP address, the check runs on a worker task
                // and its result comes back through HandlePostNetworkCheck. Otherwise the user is
                // prompted to join wifi, with auto-connect disabled for the return navigation.
                if (internetInfo != null && internetInfo.InterentConnected && internetInfo.IpAddress != null)
                {
                    DeviceController.ShowLoadingOverlay(false);
                    Task.Run(() => CommunicationCenter.GetInstance().CheckLocalNetwork(internetInfo)).ContinueWith((task) => HandlePostNetworkCheck(task.Result));
                }
                else
                {
                    IxlaRo.MessagingStack.MessageData.Notification notify = new IxlaRo.MessagingStack.MessageData.Notification { Message = "In order to access video on the coach, the coach needs to be connected to wifi.", Title = "Wifi needed", CancelText = "", OkText = "Connect To wifi" };
                    Message message = new Message(MessagingEnums.MessageTypes.Notification, notify);
                    NavigationParameters navParams = new NavigationParameters();
                    navParams.Add(ParameterKeys.AutoConnect, false);
                    PromptForWifi(message, NavigationLogic.PageViewNavigation, navParams, true);
                }
            }

            // Widgets are built while the network check may still be running; its result only sets
            // HasLocalVideoAccess later.
            BuildWidgets();

            // make sure graphs are at their min value for initial display
            ResetGraphs();

            // Requests this page's status from the coach; HandleCoachMessage applies the
            // PageStatus reply to the widgets.
            SendCurrentPage();

            // Only a page with a timeout whose action is the sleep action keeps the screen on;
            // every other page turns keep-screen-on off here.
            bool hasTimeout = Page.TimeoutId > -1;
            bool keepScreenOn = hasTimeout && Page.TimeoutAction == sleepPageTimeoutAction;
            DeviceController.SetKeepScreenOn(keepScreenOn);

            if (hasTimeout)
            {
                // The timeout length comes from the stored timer for the page's TimeoutId.
                int timerValue = SettingsAccessor.GetTimer(page.TimeoutId);
                pageTimeoutTimer = new CustomTimer(timerValue, NavigateOnTimeout);
                pageTimeoutTimer.Start();
            }
            failedNavigations = 0;
        }

        /// <summary>
        /// Continuation target of the network check; it forwards the result to the UI thread
        /// because the handler changes bound state and shows dialogs.
        /// </summary>
        public void HandlePostNetworkCheck(bool isConnected)
        {
            UiThreadRunner.RunOnUiThread(HandlePostNetworkCheckUI, isConnected);
        }

        /// <summary>
        /// Records whether the coach is reachable on the local network and hides the overlay. When
        /// it is not, the user is asked to join the coach's wifi. A known WifiName X is quoted in
        /// the text as , "X", and an empty name leaves it out.
        /// </summary>
        public void HandlePostNetworkCheckUI(object isConnected)
        {

            bool localConnection = (bool)isConnected;
            HasLocalVideoAccess = localConnection;
            DeviceController.HideLoadingOverlay();
            IxlaRo.MessagingStack.MessageData.InternetInformation internetInfo = CommunicationCenter.GetInstance().CoachInternetInformation;
            if (!localConnection)
            {
                string name = string.Empty;
                if (!string.IsNullOrEmpty(internetInfo.WifiName))
                {
                    name = ", \"" + internetInfo.WifiName + "\",";
                }
                PromptForMobileWifi("Network Error", "You are not on the same network as the coach. Please connect to the coach's Wifi network" + name + " to access the video feed.", "Connect To network");
            }
        }

        /// <summary>
        /// Restarts the page timeout from its full length; does nothing on pages without a timeout.
        /// </summary>
        public void ResetTimeout()
        {
            if (pageTimeoutTimer != null)
            {
                pageTimeoutTimer.Restart();
            }
        }

        /// <summary>
        /// Acts only for a configured coach. It copies the coach's visibility flags into
        /// WidgetVisibility, then navigates to the boot page, or shows the uploading screen when
        /// the stored boot page id is zero or less. Last, it sends UpdateData carrying the current
        /// UI id.
        /// </summary>
        public override void OnCoachDetailsReceived(CoachDeviceInformation info)
        {
            base.OnCoachDetailsReceived(info);

            if (info.ConfigurationState == CoachConfigState.Configured)
            {
                // Copies up to the shorter of the two lengths. For example, 200 received flags
                // fill slots 0 to 199 and leave 200 to 255 as they were.
                int evaluationLength = Math.Min(info.VisibilityFlags.Count, WidgetVisibility.Length );
                for (int visibilityFlagCount = 0; visibilityFlagCount < evaluationLength; visibilityFlagCount++)
                {
                    WidgetVisibility[visibilityFlagCount] = info.VisibilityFlags[visibilityFlagCount];
                }
                int boot = SettingsAccessor.BootPageId;
                if (boot > 0)
                {
                    NavigateToPage(boot);
                }
                else
                {
                    DisplayProcessingScreen(ApplicationMessages.UploadingCoachMessage);
                }
                UpdateData data = new UpdateData();
                data.UIId = SettingsAccessor.CurrentUIId;

                Message message = new Message
                {
                    MessageType = MessagingEnums.MessageTypes.UpdateData,
                    Data = MessageSerializer.SerializeObject(data)
                };
                // The request is sent after navigation has begun, and the loading overlay is
                // hidden once it is sent.
                CommunicationCenter.GetInstance().PassDown(message);
                DeviceController.HideLoadingOverlay();
            }

        }

        /// <summary>
        /// Rebuilds the page after a visibility change. Administrators or manufacturers in service
        /// mode, or on a coach with no owner, simply reload the current page without a dialog.
        /// Otherwise a mismatch with the local configuration shows a notice and goes to the boot
        /// page, while a match reloads the current page.
        /// </summary>
        public override void HandleWidgetVisibilityChange(bool matchedLocal)
        {
            base.HandleWidgetVisibilityChange(matchedLocal);

            CommunicationCenter comCenter = CommunicationCenter.GetInstance();
            if (comCenter.IsAdministrator() || comCenter.IsManufacturer())
            {
                if (comCenter.IsInServiceMode || comCenter.NoCoachOwner)
                {
                    NavigateToPage(Page.PageNumber);
                    return;
                }
            }

            if (!matchedLocal)
            {
                DialogHelper.ShowErrorDialog(new Notification { Message = "System configuration has changed.  Updating the UI.", Title = "UI Update", NotificationType = Notification.NotificationTypes.UiChangedNotification }, DialogService);
            }
            DeviceController.ShowLoadingOverlay(false);
            IsCacheUpdate = true;
            // Clearing first makes the rebuild start from an empty widget list.
            Widgets.Clear();

            IsCacheUpdate = true;
            if (!matchedLocal)
            {
                NavigateToPage(SettingsAccessor.BootPageId);
            }
            else
            {
                NavigateToPage(Page.PageNumber);
            }
            DeviceController.HideLoadingOverlay();
        }

        /// <summary>
        /// Updating notifications switch the view to its processing state and show the message in
        /// the view instead of in a dialog; every other kind goes to the base dialog.
        /// </summary>
        public override void ShowErrorDialog(Notification notification)
        {
            if (notification.NotificationType == Notification.NotificationTypes.Updating)
            {
                IsBusy = false;
                IsUpdating = true;
                UpdateTitle = "";
                UserMessage = notification.Message;
            }
            else
            {
                base.ShowErrorDialog(notification);
            }
        }

        /// <summary>
        /// Sets every graph on the page to its widget's minValue, so it starts at the bottom until
        /// the coach's status arrives.
        /// </summary>
        protected void ResetGraphs()
        {
            foreach (WidgetViewModel widget in Widgets.Where(bw => bw.Widget.BaseWidgetTypeId == (int)BaseWidgetType.Types.Graph))
            {
                GraphWidgetViewModel graphWidget = widget as GraphWidgetViewModel;
                if (graphWidget != null)
                {
                    graphWidget.Value = ((GraphWidget)graphWidget.Widget).minValue;
                }
            }
        }

        /// <summary>
        /// Runs the base handling first, then dispatches on the message type. Commands and page
        /// status go to HandleCommandFromCoach, and ByteArray carries packed register values.
        /// Processing toggles the processing screen, and UpdateData with no data clears the
        /// widgets. NeedNewTCPConnection prompts for wifi, LoadFeatureCode completes a pending
        /// request, and VideoAvailable updates the video widget and camera buttons.
        /// </summary>
        protected override async Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
            await base.HandleCoachMessage(sender, e);
            Message coachMessage = e.Message;

            if (coachMessage.MessageType == MessagingEnums.MessageTypes.Command)
            {
                ActionCommand command = MessageSerializer.DeserializeObject<ActionCommand>(coachMessage.Data);
                HandleCommandFromCoach(command);
            }
            else if (coachMessage.MessageType == MessagingEnums.MessageTypes.PageStatus)
            {
                PageStatus pageStatus = MessageSerializer.DeserializeObject<PageStatus>(coachMessage.Data);
                // A page status unpacks into several commands, applied in the order returned.
                List<ActionCommand> actions = pageStatus.GetCommands();
                foreach (ActionCommand command in actions)
                {
                    HandleCommandFromCoach(command);
                }
            }
            else if (coachMessage.MessageType == MessagingEnums.MessageTypes.ByteArray)
            {
                string s = MessageSerializer.DeserializeString(coachMessage.Data).Trim();
                if (!string.IsNullOrEmpty(s))
                {
                    Logger.Log("Got Stvv msg: " + s + ".");

                    // The text is a hex module number followed by space-separated hex register
                    // values, cut at the first NUL. For example, "1A 0F 3" gives moduleNumber 26
                    // and offsets [15, 3].
                    string[] idAndOffsets = s.Split(new char[] { '\0' })[0].Split(new char[] { ' ' });
                    int moduleNumber = Convert.ToUInt16(idAndOffsets[0], 16);
                    int[] offsets = new int[idAndOffsets.Length - 1];
                    for (int i = 0; i < offsets.Length; i++)
                    {
                        offsets[i] = Convert.ToUInt16(idAndOffsets[i + 1], 16);
                    }

                    try
                    {
                        // Only visible, non-image widgets whose idMapIndex equals the module
                        // number take part. Each reads the register at its requestOffset and is
                        // skipped when that offset lies past the received values.
                        foreach (WidgetViewModel widgetViewModel in Widgets.Where(vm => vm.IsVisible)
                            .Where(w => w.Widget != null && w.Widget.BaseWidgetTypeId != (int)BaseWidgetType.Types.Image)
                            .Where(w => ((NonImageWidget)w.Widget).idMapIndex == moduleNumber))
                        {
                            NonImageWidget nonImageWidget = (NonImageWidget)widgetViewModel.Widget;
                            if (nonImageWidget.requestOffset < offsets.Length)
                            {
                                // WidgetStatusHelper extracts the widget's value from that
                                // register using the widget's bitMask.
                                int value = WidgetStatusHelper.GetNewWidgetValue(nonImageWidget.bitMask, offsets[nonImageWidget.requestOffset]);

                                // Buttons and overlays are on/off: they get a SetValue with Value
                                // 0, and On is true when the extracted value equals valueCompare.
                                if (nonImageWidget.BaseWidgetTypeId == (int)BaseWidgetType.Types.Button || nonImageWidget.BaseWidgetTypeId == (int)BaseWidgetType.Types.Overlay)
                                {
                                    ActionCommand cmd = new ActionCommand { MobileCommand = ActionCommand.Action.SetValue, Id = nonImageWidget.Id, PageId = nonImageWidget.PageId, Value = 0 };
                                    cmd.On = value == nonImageWidget.valueCompare;
                                    HandleCommandFromCoach(cmd);
                                }
                                else
                                {
                                    int previousValue = 0;
                                    if (nonImageWidget.BaseWidgetTypeId == (int)BaseWidgetType.Types.Graph)
                                    {
                                        previousValue = ((GraphWidgetViewModel)widgetViewModel).Value;
                                    }
                                    else if (nonImageWidget.BaseWidgetTypeId == (int)BaseWidgetType.Types.Numeric)
                                    {
                                        previousValue = (int)((NumericWidgetViewModel)widgetViewModel).Value;
                                    }
                                    // Graphs and numerics update only when the change reaches the
                                    // hysteresis, and a hysteresis of 255 always updates. For
                                    // example, previous 10, new 12 and hysteresis 3 give 2 < 3, so
                                    // there is no update. Other widget types compare against a
                                    // previous value of 0.
                                    if (Math.Abs(previousValue - value) >= nonImageWidget.hysteresis || nonImageWidget.hysteresis == byte.MaxValue)
                                    {
                                        ActionCommand cmd = new ActionCommand { MobileCommand = ActionCommand.Action.SetValue, Id = nonImageWidget.Id, PageId = nonImageWidget.PageId, Value = value };
                                        cmd.On = value == nonImageWidget.valueCompare;
                                        HandleCommandFromCoach(cmd);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception statusException)
                    {
                        Logger.Log("Got exception " + statusException.ToString());
                    }
                }

            }
            else if (coachMessage.MessageType == MessagingEnums.MessageTypes.Processing)
            {
                Processing processing = MessageSerializer.DeserializeObject<Processing>(coachMessage.Data);
                // When done, shows the optional notification and then navigates to the page view
                // again; otherwise shows the processing message.
                if (processing.IsDone)
                {
                    if (processing.Notification != null)
                    {
                        await ShowMessageDialog(processing.Notification.Message, processing.Notification.Title, processing.Notification.OkText);
                    }
                    await NavigationService.NavigateAsync(NavigationLogic.PageViewNavigation);
                }
                else
                {
                    DisplayProcessingScreen(processing.Message);
                }
            }
            else if (coachMessage.MessageType == MessagingEnums.MessageTypes.UpdateData)
            {
                // A null UpdateData payload clears the widgets.
                if (coachMessage.Data == null)
                {
                    Widgets.Clear();
                }
            }
            else if (coachMessage.MessageType == MessagingEnums.MessageTypes.NeedNewTCPConnection)
            {
                // AutoConnect false stops the page view from connecting again when the user
                // returns from the wifi prompt.
                NavigationParameters args = new NavigationParameters();
                args.Add(ParameterKeys.AutoConnect, false);
                PromptForWifi(coachMessage, NavigationLogic.PageViewNavigation, args, true);
            }
            else if (coachMessage.MessageType == MessagingEnums.MessageTypes.LoadFeatureCode)
            {
                // Replies count only while a feature-code request is pending, so a reply arriving
                // after the timeout is ignored.
                if (messageToWaitFor == MessagingEnums.MessageTypes.LoadFeatureCode)
                {
                    ClearFeatureCodeWaitTimer();
                    if (messageWaitTimer != null)
                    {
                        messageWaitTimer.Stop();
                        // A reply faster than two seconds waits a further two seconds. For
                        // example, a reply after 500 ms dismisses the screen after about 2.5 s in
                        // total.
                        if (messageWaitTimer.ElapsedMilliseconds < MESSAGE_DELAY_TIME)
                        {
                            await Task.Run(async () => { await Task.Delay(MESSAGE_DELAY_TIME); }); // 2 sec
                        }
                    }
                    messageWaitTimer = null;
                    IsUpdating = false;
                    messageToWaitFor = MessagingEnums.MessageTypes.Undefined;
                    int code = MessageSerializer.DeserializeObject<int>(coachMessage.Data);

                    string message = "";
                    bool showDialog = true;
                    // Code 0 means success and shows no dialog; each listed error code has its own
                    // message, and any other code gets a generic one.
                    switch (code)
                    {
                        case 0: message = "Successfully processed file!"; showDialog = false; break;
                        case 129: message = "Did not find the file specified."; break;
                        case 130: message = "Never encountered '_10' or '_ff'."; break;
                        case 131: message = "Incorrect number of hex numbers on line in file."; break;
                        case 136: message = "Incorrect file type requested."; break;
                        default: message = "There was some unknown error, please try again."; break;
                    }
                    if (showDialog)
                    {
                        DialogService.DisplayAlertAsync("Response from coach", message, "Ok");
                    }
                    // Reloading the remembered page restores the view, because
                    // DisplayProcessingScreen cleared Page.
                    if (pageToNavigateBackTo != -1)
                    {
                        NavigateToPage(pageToNavigateBackTo);
                        pageToNavigateBackTo = -1;
                    }
                }
            }
            else if (coachMessage.MessageType == MessagingEnums.MessageTypes.VideoAvailable)
            {
                VideoInformation videoInformation = MessageSerializer.DeserializeObject<VideoInformation>(coachMessage.Data);
                // Turns the 1-based camera number into a button action value: camera 1 maps to
                // ACAMActionStart and camera 2 to ACAMActionStart + 1.
                int acamView = videoInformation.CameraNumber - 1 + ButtonWidgetViewModel.ACAMActionStart;
                VideoWidgetViewModel video = null;
                ButtonWidgetViewModel acamButton = null;
                // Stops early once both a video widget and the matching camera button are found;
                // until then, later matches replace earlier ones.
                foreach (WidgetViewModel widget in Widgets)
                {
                    if (widget is VideoWidgetViewModel)
                    {
                        video = widget as VideoWidgetViewModel;
                    }
                    ButtonWidgetViewModel switchViewModel = widget as ButtonWidgetViewModel;
                    if (switchViewModel != null && switchViewModel.IsAcam)
                    {
                        ButtonWidget model = switchViewModel.Widget as ButtonWidget;
                        if (model != null && model.actionOrPage == acamView)
                        {
                            acamButton = switchViewModel;
                        }
                    }
                    if (video != null && acamButton != null)
                    {
                        break;
                    }
                }

                if (video != null)
                {
                    // An unavailable video clears the source.
                    video.Source = videoInformation.Available ? videoInformation.Url : string.Empty;
                }

                if (acamButton != null)
                {
                    acamButton.UpdateAcamButtons();
                }
            }
        }

        /// <summary>
        /// Finds the first widget on the page whose Id matches the command and lets it parse the
        /// command; an unknown id is only logged.
        /// </summary>
        private void HandleCommandFromCoach(ActionCommand command)
        {
            WidgetViewModel viewModel = Widgets.FirstOrDefault(w => w.Widget.Id == command.Id);
            if (viewModel != null)
            {
                FunctionalWidgetViewModel functionalViewModel = viewModel as FunctionalWidgetViewModel;
                // Reactors of a sync group ignore coach commands here; the group handles their
                // state.
                if (functionalViewModel != null && functionalViewModel.syncGroupViewModel != null
                    && functionalViewModel.Widget.GroupSyncType() == GroupSyncTypeEnum.Reactor)
                {
                    return;
                }
                viewModel.ParseCoachCommand(command);
            }
            else
            {
                Logger.Log("Widget not found.");
            }
        }

        /// <summary>
        /// Measures how long a feature-code reply took, to enforce the minimum display time.
        /// </summary>
        private Stopwatch messageWaitTimer = null;
        /// <summary>
        /// Always sends the message, but only a LoadFeatureCode message waits for a reply. When
        /// CoachMajorMPV and CoachMinorMPV are both zero or less, an incompatibility alert is
        /// shown. Otherwise the request is marked pending, the current page is remembered, the
        /// stopwatch and timeout start, and the processing screen is shown.
        /// </summary>
        public async Task SendMessageAndWaitForResponse(Message message, string displayMessage)
        {
            CommunicationCenter comCenter = CommunicationCenter.GetInstance();

            comCenter.PassDown(message);

            if (message.MessageType == MessagingEnums.MessageTypes.LoadFeatureCode)
            {
                if (comCenter.CoachMajorMPV <= 0 && comCenter.CoachMinorMPV <= 0)
                {
                    await DialogService.DisplayAlertAsync("Coach Not Compatible", "The coach you are connected to doesn't know how to handle your request.", "Ok");
                }
                else
                {
                    messageToWaitFor = message.MessageType;
                    // This must be read before DisplayProcessingScreen sets Page to null.
                    pageToNavigateBackTo = Page.PageNumber;
                    messageWaitTimer = new Stopwatch();
                    messageWaitTimer.Start();
                    FeatureCodeWaitTimer = new CustomTimer(FeatureCodeWaitTime, FeatureCodeWaitTimeElapsed);
                    FeatureCodeWaitTimer.Start();
                    DisplayProcessingScreen(displayMessage);
                }
            }
        }

        /// <summary>
        /// Timeout path for a feature-code request. It clears the pending state and both timers,
        /// leaves the updating state and returns to the remembered page, with no message to the
        /// user.
        /// </summary>
        private void FeatureCodeWaitTimeElapsed()
        {
            messageToWaitFor = MessagingEnums.MessageTypes.Undefined;
            ClearFeatureCodeWaitTimer();
            if (messageWaitTimer != null)
            {
                messageWaitTimer.Stop();
                messageWaitTimer = null;
            }
            IsUpdating = false;
            if (pageToNavigateBackTo != -1)
            {
                NavigateToPage(pageToNavigateBackTo);
                pageToNavigateBackTo = -1;
            }
        }

        /// <summary>
        /// Cancels and drops the feature-code timer; both the reply handler and the timeout path
        /// call it.
        /// </summary>
        private void ClearFeatureCodeWaitTimer()
        {
            FeatureCodeWaitTimer.Cancel();
            FeatureCodeWaitTimer = null;
        }


        /// <summary>
        /// Shows the uploading screen while the base class applies the new UI data, then leaves the
        /// updating state and opens the boot page named in that data.
        /// </summary>
        protected override async Task UpdateData(UpdateData data)
        {
            DisplayProcessingScreen(ApplicationMessages.UploadingCoachMessage);
            await base.UpdateData(data);
            IsUpdating = false;
            NavigateToPage(data.BootPageId);
        }

        /// <summary>
        /// Also clears the widget cache through MobileCacheLogic.
        /// </summary>
        public override void ClearCache()
        {
            base.ClearCache();
            MobileCacheLogic.ClearWidgetCache();
        }

        /// <summary>
        /// Cancels the timer of every cached button view model, across all cached pages and not
        /// just the current one.
        /// </summary>
        internal static void CleanUpHeartBeat()
        {
            foreach (WidgetViewModel viewModel in CachedWidgets.Values)
            {
                ButtonWidgetViewModel button = viewModel as ButtonWidgetViewModel;
                if (button != null)
                {
                    button.CancelTimer();
                }
            }
        }

        /// <summary>
        /// Switches to the processing view. Setting Page to null clears the widgets and stops the
        /// page timeout through the Page setter.
        /// </summary>
        private void DisplayProcessingScreen(string message)
        {
            IsBusy = true;
            IsUpdating = true;
            UserMessage = message;
            Page = null;
            UpdateTitle = "Updating";
        }

        /// <summary>
        /// Decides whether a widget can be operated. Null is disabled, and unrestricted widgets or
        /// service-mode access enable everything. On a coach with no owner, administrators and
        /// manufacturers get everything. Otherwise Owner widgets need the owner, Video widgets need
        /// video access, and anything else is disabled.
        /// </summary>
        public bool IsWidgetEnabled(BaseWidget widget, CommunicationCenter commCenter)
        {
            if (widget == null)
            {
                return false;
            }

            //if widget is set to none or service mode overrides editor
            if (widget.AccessRestriction == (int)PicklistEnums.AccessRestrictionEnum.All ||
                commCenter.HasServiceModeAccess())
            {
                return true;
            } //if there is no coach owner and the mobile device is admin or manufacturer
            else if (commCenter.NoCoachOwner &&
                (commCenter.IsAdministrator() || commCenter.IsManufacturer()))
            {
                return true;
            }//if widget is for owner only and current user is the owner
            else if (widget.AccessRestriction == (int)PicklistEnums.AccessRestrictionEnum.Owner &&
                commCenter.IsOwner())
            {
                return true;
            }//if widget is require local access and the mobile device has local access
            else if (widget.AccessRestriction == (int)PicklistEnums.AccessRestrictionEnum.Video &&
                commCenter.HasVideoAccess())
            {
                return true;
            }
            return false;
        }

        // handles when the device's role on the coach changes
        private void HandleOwnerStatusChange(object sender, EventArgs args)
        {
            CommunicationCenter commCenter = CommunicationCenter.GetInstance();
            // Only widgets on the current page are re-evaluated; cached widgets for other pages
            // get a fresh IsEnabled when LoadCachedWidget next shows them.
            foreach (WidgetViewModel widgetVM in Widgets)
            {
                widgetVM.IsEnabled = IsWidgetEnabled(widgetVM.Widget, commCenter);
            }
        }

        // handles when the device requests team permission
        // and the response comes back
        private void HandlePermissionChange(object sender, UserPermissionsChangedArgs args)
        {
            CommunicationCenter commCenter = CommunicationCenter.GetInstance();
            foreach (WidgetViewModel widgetVM in Widgets)
            {
                // Same re-evaluation as the role change handler, run after a permission response.
                widgetVM.IsEnabled = IsWidgetEnabled(widgetVM.Widget, commCenter);
            }
        }

        /// <summary>
        /// Collects the cached view models for all page widgets, expanding overlays into the
        /// widgets of their target pages. It then lays out each group and turns on the first member
        /// of each sync group. Last, it swaps the list into Widgets in one Reset and clears IsBusy.
        /// </summary>
        private void BuildWidgets()
        {
            if (Page == null)
            {
                return;
            }
            List<WidgetViewModel> newWidgets = new List<WidgetViewModel>();
            Dictionary<int, GroupWidgetViewModel> loadWidgetGroups = new Dictionary<int, GroupWidgetViewModel>();
            Dictionary<int, SyncGroupViewModel> loadWidgetSyncGroups = new Dictionary<int, SyncGroupViewModel>();
            // Entries in OnWidgets mark widgets forced on and are matched against each widget's
            // identifier.
            List<int> onWidgets = page.OnWidgets;

            foreach (BaseWidget baseWidget in Page.BaseWidgets)
            {
                LoadCachedWidget(newWidgets, loadWidgetGroups, loadWidgetSyncGroups, onWidgets, baseWidget);
            }

            foreach (var group in loadWidgetGroups)
            {
                group.Value.RepositionWidgets();
            }
            foreach (var syncGroup in loadWidgetSyncGroups)
            {
                syncGroup.Value.TurnOnFirst();
            }
            Widgets.Reset(newWidgets);
            IsBusy = false;
        }

        /// <summary>
        /// Refreshes IsEnabled on the cached view model and registers it with the enclosing
        /// overlay, if any. An overlay loads the page named by its actionOrPage and recursively
        /// loads that page's widgets with itself as parent; other widgets are reset and added
        /// directly.
        /// </summary>
        private void LoadCachedWidget(List<WidgetViewModel> widgets, Dictionary<int, GroupWidgetViewModel> widgetGroups, Dictionary<int, SyncGroupViewModel> widgetSyncGroups, List<int> onWidgets, BaseWidget widget, OverlayWidgetViewModel overlayParent = null)
        {
            CommunicationCenter commCenter = CommunicationCenter.GetInstance();
            WidgetViewModel cachedWidget = CachedWidgets[widget.Id];
            // can edit on coach should overwrite IsEnabled
            cachedWidget.IsEnabled = IsWidgetEnabled(widget, commCenter);

            OverlayWidgetViewModel cachedOverlayWidget = cachedWidget as OverlayWidgetViewModel;
            if (overlayParent != null)
            {
                overlayParent.AddDependantWidget(cachedWidget);
            }
            if (cachedOverlayWidget != null)
            {
                Page overlay = JsonConvert.DeserializeObject<Page>(SettingsAccessor.GetPage(cachedOverlayWidget.overlayWidget.actionOrPage), new PageJsonConverter());

                // An overlay with actionOrPage of 0 or less adds nothing, not even itself. The
                // overlay itself joins the list only when its backgroundOpacity is above zero,
                // drawn with the target page's background image.
                if (cachedOverlayWidget.overlayWidget?.actionOrPage > 0)
                {
                    if (cachedOverlayWidget.overlayWidget.backgroundOpacity > 0)
                    {
                        Image background = overlay.GetBackgroundImage();
                        background.X = cachedOverlayWidget.overlayWidget.locationX;
                        // Y is measured down from the image height. For example, height 480 and
                        // locationY 100 give Y 380.
                        background.Y = background.Height - cachedOverlayWidget.overlayWidget.locationY;

                        cachedOverlayWidget.overlayWidget.Images = new ComponentImage[] { new ComponentImage { Image = background } };
                        ResetCachedWidget(widgets, widgetGroups, widgetSyncGroups, onWidgets, widget, cachedWidget);
                    }
                    foreach (BaseWidget subWidget in overlay.BaseWidgets)
                    {
                        LoadCachedWidget(widgets, widgetGroups, widgetSyncGroups, onWidgets, subWidget, cachedOverlayWidget);
                    }
                }
            }
            else
            {
                ResetCachedWidget(widgets, widgetGroups, widgetSyncGroups, onWidgets, widget, cachedWidget);
            }
        }
        /// <summary>
        /// Prepares a cached view model for this page. It sets this view as Parent, drops its old
        /// group and joins the page's group and sync group, each created on first use by id. It
        /// resets on/pressed state or clears a video source, then appends the model to the list.
        /// </summary>
        private void ResetCachedWidget( List<WidgetViewModel> widgets,  Dictionary<int, GroupWidgetViewModel> widgetGroups,  Dictionary<int, SyncGroupViewModel> widgetSyncGroups, List<int> onWidgets, BaseWidget widget, WidgetViewModel cachedWidget)
        {
            cachedWidget.Parent = this;
            cachedWidget.Group = null;

            GroupWidgetViewModel group = null;
            if (widget.HasGroup)
            {
                if (!widgetGroups.ContainsKey(widget.GroupId))
                {
                    widgetGroups.Add(widget.GroupId, GroupWidgetFactory.CreateGroup(widget.GroupType, widget.GroupId));
                }
                widgetGroups.TryGetValue(widget.GroupId, out group);
            }

            SyncGroupViewModel groupSync = null;
            if (widget.GroupSyncType() != GroupSyncTypeEnum.None)
            {
                if (!widgetSyncGroups.ContainsKey(widget.GroupSyncId()))
                {
                    widgetSyncGroups.Add(widget.GroupSyncId(), new SyncGroupViewModel());
                }
                widgetSyncGroups.TryGetValue(widget.GroupSyncId(), out groupSync);
            }

            FunctionalWidgetViewModel functional = cachedWidget as FunctionalWidgetViewModel;
            if (functional != null)
            {
                // Forced-on state comes from the page's OnWidgets, and IsOn and IsPressed restart
                // false, so state from an earlier showing is dropped.
                functional.IsForcedOn = onWidgets.Contains(functional.Widget.identifier);
                functional.IsOn = false;
                functional.IsPressed = false;
            }
            else
            {
                VideoWidgetViewModel video = cachedWidget as VideoWidgetViewModel;
                if (video != null)
                {
                    video.Source = string.Empty;
                }
            }

            // Members are added here, and BuildWidgets runs RepositionWidgets and TurnOnFirst only
            // after every member has joined.
            groupSync?.AddWidget(cachedWidget);
            
            group?.AddWidget(cachedWidget);
            widgets.Add(cachedWidget);
        }

        /// <summary>
        /// Requests GetPageStatus for the current page's Id, so Page must be set when this runs.
        /// </summary>
        private void SendCurrentPage()
        {
            byte[] data = MessageSerializer.SerializeObject(new Query { Id = Page.Id });
            CommunicationCenter.GetInstance().MessageDown(MessagingEnums.MessageTypes.GetPageStatus, data);
        }

        /// <summary>
        /// Cancels and drops the page timer; does nothing when no timer is running.
        /// </summary>
        private void StopPageTimeoutTimer()
        {
            if (pageTimeoutTimer != null)
            {
                pageTimeoutTimer.Cancel();
                pageTimeoutTimer = null;
            }
        }
    }
}
