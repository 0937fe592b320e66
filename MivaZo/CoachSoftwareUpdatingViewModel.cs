/*
 * Shows progress while the coach installs new software, then reconnects over Bluetooth. Arriving
 * on the page subscribes to coach messages and connection events and shows a loading overlay;
 * leaving unsubscribes and stops the timer. Notification messages with cancel text ask the user
 * whether to complete the update. Progress messages move the bar, and a completed one starts the
 * timer and schedules a reconnect. Bluetooth disconnects retry with shrinking delays until a limit
 * is reached. A Connected or LostCommunication event moves to the coach page.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using Acr.UserDialogs;
using SolreDor;
using SoldeVo.Enums;
using IxlaRo;
using IxlaRo.ConfigurationItems;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.MessagingStack.EventArgClasses;
using static IxsaTec.Util.ThreadRunnerAccess;
using MivaZo.Helpers;
using MivaZo.Logic;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using static IxlaRo.MessagingStack.CommunicationServer;
using static IxlaRo.MessagingStack.EventArgClasses.ConnectionEventArgs;
using static IxlaRo.MessagingStack.MessagingEnums;
using static IxlaRo.MessagingStack.MessageData.Notification;

namespace MivaZo
{
    public class CoachSoftwareUpdatingViewModel : BaseViewModel, INavigationAware
    {
        /// <summary>
        /// Milliseconds to wait before a standard reconnect attempt.
        /// </summary>
        readonly int RECONNECT_DELAY = 5000;
        private bool TrackingProgress = false;

        /// <summary>
        /// Once started, it moves the bar by ProgressStep on each tick while waiting for a
        /// reconnect.
        /// </summary>
        private readonly Timer ProgressUpdateTimer;
        /// <summary>
        /// Bar amount per timer tick: 3 during the first long reconnect wait, then 1.
        /// </summary>
        private double ProgressStep = 1;

        private string updatingMessage = "Updating";
        private string userMessage = "We are updating the software on your coach. This will take just a few minutes...";

        /// <summary>
        /// Device remembered from a disconnect on an older unit before the update finished; the
        /// completion message reconnects to it.
        /// </summary>
        private object Coach = null;
        /// <summary>
        /// Set once completion arrives; later disconnects on older units then schedule a reconnect
        /// instead of only storing the device.
        /// </summary>
        private bool UpdateFinished = false;
        /// <summary>
        /// Counts reconnects on the retry path in HandleBluetoothError and picks each one's delay.
        /// </summary>
        private int ReconnectAttempts = 0;

        public CoachSoftwareUpdatingViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            Title = "Coach Software Updating";
            ProgressUpdateTimer = new Timer(5000);
            ProgressUpdateTimer.Elapsed += UpdateProgress;
            // AutoReset makes the timer tick repeatedly; Enabled false keeps it idle until Start
            // is called.
            ProgressUpdateTimer.AutoReset = true;
            ProgressUpdateTimer.Enabled = false;
        }

        public string BackgroundColor
        {
            get
            {
                return "White";
            }
        }

        public string UpdatingMessage
        {
            get
            {
                return updatingMessage;
            }
            set
            {
                updatingMessage = value;
                RaisePropertyChanged("UpdatingMessage");
            }
        }

        public string UserMessage
        {
            get
            {
                return userMessage;
            }
            set
            {
                userMessage = value;
                RaisePropertyChanged("UserMessage");
            }
        }

        public bool ShowUpdating
        {
            get
            {
                // Bound by the page; false while progress is tracked.
                return !TrackingProgress;
            }
        }

        private void UpdateProgress(object sender, ElapsedEventArgs e)
        {
            // The Elapsed event runs on a thread-pool thread, so the bar is moved on the UI thread.
            if (TrackingProgress)
            {
                Device.BeginInvokeOnMainThread(() => DeviceController.UpdateProgress(ProgressStep));
            }
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Handlers are removed and the timer stopped so events from the shared
            // CommunicationCenter no longer reach this page once it is left.
            CommunicationCenter.GetInstance().OnReceivedExternalMessage -= HandleCoachMessage;
            CommunicationCenter.GetInstance().OnConnectionStatusChange -= HandleConnectionStatusChange;
            ProgressUpdateTimer.Stop();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            CommunicationCenter.GetInstance().OnReceivedExternalMessage += HandleCoachMessage;
            CommunicationCenter.GetInstance().OnConnectionStatusChange += HandleConnectionStatusChange;

            TrackingProgress = true;
            RaisePropertyChanged(nameof(ShowUpdating));
            if (TrackingProgress)
            {
                StartTrackingProgress();
            }
        }

        private async Task HandleCoachMessage(object sender, MessageEventArgs args)
        {
            Message message = args.Message;

            if (args.Message.MessageType == MessageTypes.Notification)
            {
                Notification notification = MessageSerializer.DeserializeObject<Notification>(message.Data);
                if (!string.IsNullOrEmpty(notification.CancelText))
                {
                    // A result of 1 is treated as confirmation: the update is completed and the
                    // overlay shown again.
                    if (await DialogHelper.ShowOKCancelDialog(notification, DialogService) == 1)
                    {
                        CommunicationCenter.GetInstance().BluetoothServer.CompleteSoftwareUpdate(true);
                        StartTrackingProgress();
                    }
                    else
                    {
                        // Any other answer switches the text to the reconnect messages and hides
                        // the overlay.
                        UpdatingMessage = "Reconnecting";
                        UserMessage = "Please wait: the connection to the coach will be setup again in just a bit...";
                        CommunicationCenter.GetInstance().BluetoothServer.CompleteSoftwareUpdate(false);
                        DeviceController.HideLoadingOverlay();
                    }
                }
            }
            else if (args.Message.MessageType == MessageTypes.ProgressUpdate)
            {
                ProgressStatusUpdate update = MessageSerializer.DeserializeObject<ProgressStatusUpdate>(message.Data);
                if (update != null)
                {
                    if (TrackingProgress)
                    {
                        Device.BeginInvokeOnMainThread(() => DeviceController.UpdateProgress(update.ProgressAmount));

                        if (update.Complete)
                        {
                            // The timer keeps the bar moving during the reconnect wait. The
                            // remembered device is used, and UpdateFinished makes later drops
                            // reconnect directly.
                            ProgressUpdateTimer.Start();
                            ConnectToCoach(Coach, RECONNECT_DELAY);
                            UpdateFinished = true;
                        }
                    }
                }
            }
        }

        private void HandleConnectionStatusChange(object sender, ConnectionEventArgs args)
        {
            switch (args.Status)
            {
                case ConnectionStatus.Disconnected:
                    {
                        // Only Bluetooth disconnects are acted on; other connection types are
                        // ignored.
                        if (args.Type == ConnectionType.Bluetooth)
                        {
                            HandleBluetoothError(args);
                        }
                        break;
                    }
                // The coach is back after its update: its page takes over the link.
                case ConnectionStatus.Connected:
                case ConnectionStatus.LostCommunication:
                    {
                        // our coach has automatically restarted BT server, we should disconnect
                        NavigationParameters coachConnectionParameters = new NavigationParameters();
                        // Raised on the connection event's thread, so the UI work is moved to the
                        // UI thread, as on the error path.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (TrackingProgress)
                            {
                                DeviceController.HideLoadingOverlay();
                                ProgressUpdateTimer.Stop();
                            }
                            NavigationService.NavigateAsync(NavigationLogic.PageViewNavigation, coachConnectionParameters);
                        });
                        break;
                    }
            }


        }

        /// <summary>
        /// Older units drop the link during the update itself and are handled without counting
        /// retries. Otherwise the first retry waits 30000 ms (step 3, tick 3000 ms), the second
        /// 15000 ms, and the third through tenth 5000 ms with step 1. After ten retries an error
        /// dialog is shown on the UI thread.
        /// </summary>
        private void HandleBluetoothError(ConnectionEventArgs args)
        {
            // Old units drop Bluetooth during the update itself. Before completion the device is
            // only remembered; after completion the reconnect to the lost device is scheduled.
            bool isOldProduct = SettingsAccessor.ConnectedCoachType == (int)DrataTra.SoftwareUpdateEnums.SoftwareUpdateTypes.CoachApplication || SettingsAccessor.ConnectedCoachType == (int)DrataTra.SoftwareUpdateEnums.SoftwareUpdateTypes.BtomApplication;
            if (TrackingProgress && isOldProduct)
            {
                if (!UpdateFinished)
                {
                    Coach = args.Device;
                }
                else 
                {
                    ConnectToCoach(args.Device, RECONNECT_DELAY);
                }
                
            }
            else if(ReconnectAttempts == 0)
            {
                ReconnectAttempts++;
                // call the connection events with longer delay
                ProgressStep = 3;
                ProgressUpdateTimer.Interval = 3000;
                ProgressUpdateTimer.Start();
                ConnectToCoach(args.Device,30000);
            }
            else if(ReconnectAttempts == 1)
            {
                ReconnectAttempts++;
                ConnectToCoach(args.Device,15000);
            }
            else if(ReconnectAttempts < 10)
            {
                ProgressStep = 1;
                ReconnectAttempts++;
                ConnectToCoach(args.Device, RECONNECT_DELAY);
            }
            else
            {
                UiThreadRunner.RunOnUiThread(ShowConnectionErrorDialog, args);
            }
        }

        private void ConnectToCoach(object coach, int delay = 30000)
        {
            // Delegates to the shared reconnect timer, which tries the given device after the
            // delay.
            CommunicationCenter.GetInstance().RestartReconnectBluetoothTimer(coach, delay);
        }

        private void StartTrackingProgress()
        {
            // Overlay work must run on the UI thread; the bar starts at 9.
            Device.InvokeOnMainThreadAsync(() =>
            {
                DeviceController.ShowLoadingOverlay(true);
                DeviceController.UpdateProgress(9);
            });
        }

        /// <summary>
        /// Runs as async void on the UI thread. The paired-devices page opens only after the dialog
        /// is dismissed.
        /// </summary>
        private async void ShowConnectionErrorDialog(object args)
        {
            DeviceController.HideLoadingOverlay();
            await DialogHelper.ShowErrorDialog(new Notification { Title = ApplicationMessages.ConnectionLostTitle, Message = ApplicationMessages.ReenablePairingMessage, OkText = "Ok", NotificationType = NotificationTypes.INFO }, DialogService);
            await NavigationService.NavigateAsync(NavigationLogic.PairedDevicesViewNavigation);
        }
    }
}
