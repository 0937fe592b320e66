/*
 * Sets up a Prism application that registers its navigation pages, opens MainPage at start, and
 * manages a delayed disconnect from the coach through the CommunicationCenter singleton. Stop
 * schedules that disconnect on a background task, Restart either cancels it or reconnects, and
 * Destroy cancels it and closes the connection. DisconnectToken is the state these methods share,
 * and every read or write of it happens under disconnectLock. StopCompleted is raised only when a
 * scheduled disconnect actually runs.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prism;
using Prism.Ioc;
using MivaZo;
using IxsaRia.Views;
using IxlaRo;
using SolreDor;
using IxsaTec;
using System.Threading.Tasks;
using System.Threading;
using Prism.Unity;
using Plugin.BLE.Abstractions.Contracts;

namespace IxsaRia
{
    public partial class App : PrismApplication
    {
        public static bool BluetoothEnabled;
        public static bool LoggedIn;

        private Task disconnectTask;
        /// <summary>
        /// Null means no disconnect is pending; non-null means one is scheduled and its delay may
        /// still be running.
        /// </summary>
        private CancellationTokenSource DisconnectToken;
        private readonly object disconnectLock = new object();
        /// <summary>
        /// Raised on the thread-pool thread that ran the disconnect, not on the UI thread.
        /// </summary>
        public event EventHandler<EventArgs> StopCompleted;

        private int StopDelay = 120000; // 2 minutes

        public App(IPlatformInitializer initializer = null) : base(initializer)
        {
            InitializeComponent();
            // Starting with no token means a Restart before any Stop goes straight to
            // ReconnectToCoach.
            this.DisconnectToken = null;
        }

        public void Restart()
        {
            // A pending token means the delayed disconnect has not fired yet, so cancelling it
            // keeps the current connection. With no token, either Stop never ran or the disconnect
            // already happened, so reconnect. The lock keeps the disconnect from landing between
            // the check and the cancel.
            lock (disconnectLock)
            {
                if (this.DisconnectToken != null)
                {
                    this.DisconnectToken.Cancel();
                }
                else
                {
                    CommunicationCenter.GetInstance().ReconnectToCoach();
                }
            }
        }

        public void Stop()
        {
            // Each call starts a new delayed disconnect that fires after StopDelay milliseconds,
            // and cancels the one still pending.
            CancellationTokenSource token;
            lock (disconnectLock)
            {
                DisconnectToken?.Cancel();
                // The local copy lets the background task check its own source rather than a newer
                // one set by a later Stop. Example: Stop at 0s and again at 30s cancels the first
                // token, and the disconnect happens at 150s.
                token = DisconnectToken = new CancellationTokenSource();
            }
            disconnectTask = Task.Run(async () =>
            {
                // When the token is cancelled during the wait, Task.Delay throws, so the task ends
                // without disconnecting or raising StopCompleted.
                await Task.Delay(StopDelay, token.Token);
                lock (disconnectLock)
                {
                    // A cancel that came after the delay ended still keeps the connection.
                    if (token.IsCancellationRequested)
                        return;
                    CommunicationCenter.GetInstance().DisconnectFromCoach();
                    DisconnectToken = null;
                }
                // The event is raised after the lock is released, so handlers do not run while
                // disconnectLock is held.
                if (StopCompleted != null)
                    StopCompleted(this, new EventArgs());
            });
        }

        public void TriggerSleep()
        {
            // The OnSleep and OnResume overrides below are empty, so Xamarin.Forms lifecycle
            // callbacks do nothing here. The base versions run only through these explicit Trigger
            // methods.
            base.OnSleep();
        }

        public void TriggerResume()
        {
            base.OnResume();
        }

        protected override void OnResume()
        {
        }

        protected override void OnSleep()
        {
        }

        public void Destroy()
        {
            lock (disconnectLock)
            {
                // The token is cancelled but not cleared, so a later Restart will cancel it again
                // instead of calling ReconnectToCoach.
                if (DisconnectToken != null)
                    DisconnectToken.Cancel();
            }

            // Close runs whether or not a disconnect was pending.
            CommunicationCenter.GetInstance().Close(false);
        }

        protected override void OnInitialized()
        {
            // The returned task is not awaited, so navigation completes after OnInitialized
            // returns.
            NavigationService.NavigateAsync("MainPage");
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<MenuPage, MenuPageViewModel>("MenuPage");
            containerRegistry.RegisterForNavigation<MainPage, MainPageViewModel>("MainPage");
            containerRegistry.RegisterForNavigation<NavigatorPage>("NavigatorPage");

            containerRegistry.RegisterForNavigation<FolderPage, FolderPageViewModel>("FolderPage");
            containerRegistry.RegisterForNavigation<PairedDevicesPage, PairedDevicesPageViewModel>("PairedDevicesPage");
            containerRegistry.RegisterForNavigation<PageView, PageViewViewModel>("PageView");

            // The key here is "wifi", not the page name, so NavigateAsync calls must use "wifi" to
            // reach this page.
            containerRegistry.RegisterForNavigation<AvailableWifiNetworksPage, AvailableWifiNetworksPageViewModel>("wifi");

            containerRegistry.RegisterForNavigation<LoginPage, LoginPageViewModel>("LoginPage");
            containerRegistry.RegisterForNavigation<ForgotPasswordPage, ForgotPasswordPageViewModel>("ForgotPasswordPage");
            containerRegistry.RegisterForNavigation<RegisterUserPage, RegisterUserPageViewModel>("RegisterUserPage");

            containerRegistry.RegisterForNavigation<CoachConfigurationPage, CoachConfigurationPageViewModel>("CoachConfigurationPage");
			containerRegistry.RegisterForNavigation<NoWifiCoachConfigurationPage, NoWifiCoachConfigurationPageViewModel>("NoWifiCoachConfigurationPage");

			containerRegistry.RegisterForNavigation<CoachNamePage, CoachNamePageViewModel>("CoachNamePage");
            containerRegistry.RegisterForNavigation<EditProfilePage, EditProfileViewModel>("EditProfilePage");
            containerRegistry.RegisterForNavigation<UsersPage, UsersPageViewModel>("UsersPage");
            containerRegistry.RegisterForNavigation<UserPage, UserPageViewModel>("UserPage");
            containerRegistry.RegisterForNavigation<CoachSoftwareUpdating, CoachSoftwareUpdatingViewModel>("CoachSoftwareUpdating");

            containerRegistry.RegisterForNavigation<SettingsPage, SettingsPageViewModel>("SettingsPage");
            containerRegistry.RegisterForNavigation<EnableLocationPage, EnableLocationViewModel>("EnableLocationPage");

            containerRegistry.RegisterForNavigation<VideoConfigurationPage, VideoConfigurationPageViewModel>("VideoConfigurationPage");
            containerRegistry.RegisterForNavigation<CameraPage, CameraPageViewModel>("CameraPage");
        }
    }
}
