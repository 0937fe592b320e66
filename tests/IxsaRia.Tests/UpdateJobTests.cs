/*
 * Runs the app's coach software and system update paths end to end against a locally started
 * CoachDevice, whose BLE port is handed to the app through the BLE_PERIPHERALS environment
 * variable. Each test starts a coach first, then Run launches the app, runs the test body and ends
 * the coach afterwards. SignInAndConnect logs in and selects the coach, Wizard jumps straight into
 * a chosen configuration step, and ReconnectSoon shortens the wait while the coach restarts. One
 * test puts a TCP proxy between phone and coach that corrupts the coach's checksum answers so the
 * update fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Coach;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using MivaZo;
using MivaZo.ComponentViewModels;
using MivaZo.ComponentViewModels.Widgets;
using MivaZo.Helpers;
using MivaZo.Logic;
using Plugin.BLE.Wire;
using Prism.Navigation;
using SolreDor;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static IxsaRia.Tests.AppHarness;

namespace IxsaRia.Tests
{
    [Collection("App")]
    public class UpdateJobTests
    {
        static CoachDevice StartCoach(int type, string name, bool configured, int system)
        {
            // Every coach reads its UI from the CloudServerData/ui folder copied beside the test
            // binaries; type, name, configured flag and system id vary per test.
            var coach = new CoachDevice(new CoachOptions { Type = type, Name = name, Configured = configured, SystemId = system, UiFolder = Path.Combine(AppContext.BaseDirectory, "CloudServerData", "ui") });
            coach.Start();
            // Publishing the port here, before Run calls Launch, lets the app's scan list this
            // coach.
            Peripheral(coach.BlePort);
            return coach;
        }

        /// <summary>
        /// Each call overwrites the variable, so only the last port given is offered to the app.
        /// </summary>
        static void Peripheral(int port) => Environment.SetEnvironmentVariable("BLE_PERIPHERALS", "127.0.0.1:" + port);

        /// <summary>Signs in, finds the coach by name (scanning when it is not listed) and connects; a new
        /// coach opens the configuration wizard, a configured one offers its software update (put off: alerts are answered No until the caller says otherwise).</summary>
        static void SignInAndConnect(string name, bool configured = false, bool install = false)
        {
            var login = ViewModel<LoginPageViewModel>();
            login.Email = "driver@example.com";
            login.Password = "driver123";
            Tap(login.Login);
            var devices = Open<PairedDevicesPageViewModel>();
            AvailableDeviceViewModel found = null;
            bool Listed()
            {
                // Listed reads the device groups through Launcher.Run and keeps the match in
                // found, which the later Tap uses.
                Launcher.Run(() => found = devices.BluetoothDevices.Items.SelectMany(g => g).FirstOrDefault(d => d.Name == name));
                // A match counts only once the page is no longer busy, so the select is not tapped
                // mid-scan.
                return found != null && !devices.IsBusy;
            }
            // Gives the device 8 s to appear on its own before starting a scan, then up to 15 s
            // more.
            if (!WaitFor(Listed, 8000))
            {
                Tap(devices.DiscoverCommand);
            }
            Assert.True(WaitFor(Listed, 15000), name + " not found");
            // Set before selecting, because connecting can raise the update offer at once and it
            // must be answered as the caller asked.
            AlertAnswer = install;
            Tap(found.SelectCommand);
            Open<PageViewViewModel>();
            // A configured coach is done once the update-ready alert has been shown; a new one
            // must instead open the wizard at its Name step.
            if (configured)
            {
                Assert.True(WaitFor(() => { lock (Alerts) return Alerts.Any(a => a.StartsWith("Software update ready to install")); }), string.Join("\n", Alerts));
                return;
            }
            Assert.Equal(ConfigurationStep.Name, ViewModel<CoachConfigurationPageViewModel>().ConfigStep);
        }

        /// <summary>Opens the wizard as the page before it does on its return (the Wi-Fi page for a Pi
        /// coach, the name page for the others; naming and Wi-Fi are CoachJobTests' jobs).</summary>
        static T Wizard<T>(NavigationParameters parameters) where T : CoachConfigurationPageViewModel
        {
            // The -1 system-update id is added to every parameter set the tests pass in.
            parameters.Add(ParameterKeys.SystemUpdateId, -1);
            var shown = (MivaZo.BaseViewModel)Shown().BindingContext;
            // Navigation goes through the shown page's own NavigationService, so the wizard is
            // pushed the way that page would push it.
            Launcher.Run(() => shown.NavigationService.NavigateAsync(NavigationLogic.CoachConfigurationNavigationPage(), parameters));
            return ViewModel<T>();
        }

        /// <summary>Messages the app passes up from the coach link, in order.</summary>
        static List<Message> Record()
        {
            var seen = new List<Message>();
            // The handler is never removed, so each call adds one more subscriber to the shared
            // CommunicationCenter. The lock is there because the test's wait loop reads the list
            // while the handler adds to it.
            CommunicationCenter.GetInstance().OnReceivedExternalMessage += (s, e) => { lock (seen) seen.Add(e.Message); return Task.CompletedTask; };
            return seen;
        }

        /// <summary>After the coach drops the link to restart, the wizard's first reconnect waits 90 s (Pi)
        /// or 30 s; the test calls the app's own reconnect (CommunicationCenter.RestartReconnectBluetoothTimer)
        /// with a short delay instead, again until the coach is back.</summary>
        static void ReconnectSoon()
        {
            var cc = CommunicationCenter.GetInstance();
            // Waits first for the link to drop, which shows the coach really restarted, before
            // asking for any reconnect.
            Assert.True(WaitFor(() => !cc.IsBluetoothConnected, 30000), "the coach did not restart");
            Assert.True(WaitFor(() =>
            {
                // Each round asks for a reconnect after 200 ms and gives it 2 s to connect; rounds
                // repeat for up to 20 s.
                Launcher.Run(() => cc.RestartReconnectBluetoothTimer(cc.SettingsAccessor.GetCachedDevice(), 200));
                return WaitFor(() => cc.IsBluetoothConnected, 2000);
            }, 20000), "no reconnect");
        }

        static void Run(CoachDevice coach, Action job)
        {
            // The coach is ended in the finally block so it stops even when an assertion in the
            // job throws.
            Launch();
            try { job(); }
            finally { End(coach); }
        }

        [Fact]
        public void WizardSoftwareStepOnAPiCoachEndsWithTheNewBuild()
        {
            var coach = StartCoach(1, "23-PIUPD-1", false, 1);
            Run(coach, () =>
            {
                SignInAndConnect("23-PIUPD-1");
                var wizard = Wizard<CoachConfigurationPageViewModel>(new NavigationParameters
                {
                    { ParameterKeys.ConfigurationStep, ConfigurationStep.InstallSoftware },
                    { ParameterKeys.PreviousConfigurationStep, ConfigurationStep.ConnectToWifi },
                    { ParameterKeys.AlreadyConnected, true }
                });
                Assert.True(WaitFor(() => wizard.IsReady && wizard.ButtonText == "Install Software"));
                // The tap starts the software install, after which the coach restarts.
                Tap(wizard.NextStep);
                ReconnectSoon();
                // After the restart the wizard must move on to InstallSystem with the software
                // step marked complete; the error label is shown if it does not.
                Assert.True(WaitFor(() => wizard.ConfigStep == ConfigurationStep.InstallSystem && wizard.SoftwareStepComplete, 15000), wizard.ErrorLabel);
            });
        }

        [Fact]
        public void InstallNowOnAPiCoachsOfferEndsBackOnItsPageWithTheNewBuild()
        {
            var coach = StartCoach(1, "23-PIOFFER-1", true, 1);
            Run(coach, () =>
            {
                SignInAndConnect("23-PIOFFER-1", true, install: true);
                // Answering Yes to the offer should lead the app to the software-updating page.
                ViewModel<CoachSoftwareUpdatingViewModel>();
                // The coach downloads, restarts and comes back; the page's own reconnect ends on the coach page.
                var page = Open<PageViewViewModel>(30000);
                var settings = CommunicationCenter.GetInstance().SettingsAccessor;
                // 1.1.1 is the build the coach reports after installing the offered software.
                Assert.True(WaitFor(() => page.Page?.PageNumber == 1 && settings.ConnectedCoachBuild == "1.1.1", 15000), settings.ConnectedCoachBuild + string.Join("\n", Alerts));
                // The pause lets a repeated offer arrive. Exactly one update-ready alert means the
                // coach, now on the new build, is not offered the update again.
                System.Threading.Thread.Sleep(2000);
                lock (Alerts) Assert.Single(Alerts, a => a.StartsWith("Software update ready to install"));
            });
        }

        [Fact]
        public void ReconfiguringAnUpToDatePiAfterItsUiWasDownloadedAgainSkipsInstallSoftware()
        {
            var coach = StartCoach(1, "23-PIRECONF-1", true, 1);
            Run(coach, () =>
            {
                SignInAndConnect("23-PIRECONF-1", true, install: true);
                ViewModel<CoachSoftwareUpdatingViewModel>();
                var page = Open<PageViewViewModel>(30000);
                var settings = CommunicationCenter.GetInstance().SettingsAccessor;
                Assert.True(WaitFor(() => page.Page?.PageNumber == 1 && settings.ConnectedCoachBuild == "1.1.1", 15000), settings.ConnectedCoachBuild);
                // The coach sends its UI again: the app downloads it, then tells the cloud the coach's software.
                ButtonWidgetViewModel Button() => OnUi(() => page.Widgets.OfType<ButtonWidgetViewModel>().FirstOrDefault());
                var old = Button();
                Assert.True(coach.ChangeUi(1));
                // The new UI is detected by the first button widget being a different instance
                // from the one read before ChangeUi.
                Assert.True(WaitFor(() => Button() is var now && now != null && now != old, 15000), "the UI was not downloaded again");
                var wizard = Wizard<CoachConfigurationPageViewModel>(new NavigationParameters
                {
                    { ParameterKeys.ConfigurationStep, ConfigurationStep.InstallSoftware },
                    { ParameterKeys.PreviousConfigurationStep, ConfigurationStep.ConnectToWifi },
                    { ParameterKeys.AlreadyConnected, true }
                });
                // An up-to-date coach must skip InstallSoftware and stop at InstallSystem.
                Assert.True(WaitFor(() => wizard.IsReady && wizard.ConfigStep == ConfigurationStep.InstallSystem && wizard.ButtonText == "Install System"), $"{wizard.ConfigStep} {wizard.ErrorLabel}");
            });
        }

        /// <summary>On a new coach: the Pi installs system 1 itself, the Btom system 2 through the file
        /// transfer; either one is configured after it, so Go to Coach opens that system's page.</summary>
        [Theory]
        [InlineData(1, "23-PISYS-1")]
        [InlineData(2, "23-BTSYS-2")]
        public void InstallingASystemFromSystemUpdatesLeavesTheCoachOnItAndLoadsItsPage(int type, string name)
        {
            var coach = StartCoach(type, name, false, 2);
            Run(coach, () =>
            {
                SignInAndConnect(name);
                var wizard = Wizard<CoachConfigurationPageViewModel>(new NavigationParameters { { ParameterKeys.ConfigurationStep, ConfigurationStep.InstallSystem } });
                Assert.True(WaitFor(() => wizard.ButtonText == "Install System"));
                Tap(wizard.NextStep);
                var folders = ViewModel<FolderPageViewModel>();
                FolderViewModel system = null;
                // system is assigned inside the predicate, so it holds the match that ended the
                // wait.
                Assert.True(WaitFor(() => (system = OnUi(() => folders.AvailableSystems.FirstOrDefault(s => s.DataModel.Id == type))) != null));
                // Yes to the confirmation that installing the chosen system raises.
                AlertAnswer = true;
                Tap(system.SaveFolderCommand);
                // The wizard page comes back after the install, with up to 30 s allowed.
                var done = ViewModel<CoachConfigurationPageViewModel>(30000);
                Assert.True(WaitFor(() => done.ButtonText == "Go to Coach"));
                Tap(done.NextStep);
                // The coach now reports the system, whose UI the page downloads and opens.
                var page = Open<PageViewViewModel>();
                Assert.True(WaitFor(() => page.Page != null && page.Widgets.Count > 0, 15000), string.Join("\n", Alerts));
                // The coach must now report the system just installed, whose id equals the coach
                // type in both cases.
                Assert.Equal(type, CommunicationCenter.GetInstance().SettingsAccessor.CurrentSystemId);
            });
        }

        [Fact]
        public void DfuDeliversTheImageWhoseCrcTheCoachConfirms()
        {
            var coach = StartCoach(2, "23-BTDFU-2", false, 2);
            Run(coach, () =>
            {
                SignInAndConnect("23-BTDFU-2");
                var seen = Record();
                var wizard = Wizard<NoWifiCoachConfigurationPageViewModel>(new NavigationParameters { { ParameterKeys.ConfigurationStep, ConfigurationStep.ConnectToWifi } });
                Assert.True(WaitFor(() => wizard.IsReady && wizard.ButtonText == "Install Software"));
                Tap(wizard.NextStep);
                // The app reports the update complete only when the coach's last checksum is the image's CRC32.
                Assert.True(WaitFor(() => { lock (seen) return seen.Any(m => m.MessageType == MessagingEnums.MessageTypes.ProgressUpdate && MessageSerializer.DeserializeObject<ProgressStatusUpdate>(m.Data).Complete); }, 40000));
                ReconnectSoon();
                Assert.True(WaitFor(() => wizard.ConfigStep == ConfigurationStep.InstallSystem, 15000), wizard.ErrorLabel);
                // Back from its DFU, the coach reports the build of the software it installed; the
                // coach page takes its details.
                Menu("Coach Pages");
                Open<PageViewViewModel>();
                var settings = CommunicationCenter.GetInstance().SettingsAccessor;
                // 1.1.2 is the build the coach reports after this file transfer.
                Assert.True(WaitFor(() => settings.ConnectedCoachBuild == "1.1.2"), settings.ConnectedCoachBuild);
            });
        }

        [Fact]
        public void AWrongChecksumAnswerEndsInTheRetryPrompt()
        {
            var coach = StartCoach(3, "23-BTCRC-3", false, 2);
            // Between the phone and the coach: the coach's checksum answers (60 03 01 offset crc) lose their CRC.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            _ = Task.Run(async () =>
            {
                // Each phone connection gets its own fresh connection to the coach and two pumps,
                // one for each direction.
                while (true)
                {
                    var phone = new WireLink(await proxy.AcceptTcpClientAsync());
                    var device = new WireLink(new TcpClient("127.0.0.1", coach.BlePort));
                    _ = Pump(phone, device, f => f);
                    _ = Pump(device, phone, f =>
                    {
                        // A checksum answer is 11 bytes: 60, 03, 01, a 4-byte offset in bytes 3 to
                        // 6, then the CRC in bytes 7 to 10.
                        if (f.Op == WireOps.Notify && f.Data?.Length == 11 && f.Data[0] == 0x60 && f.Data[1] == 0x03)
                        {
                            // Flipping the CRC's first byte (0x12 becomes 0xED) means the coach's
                            // answer can never match the image's CRC32.
                            f.Data[7] ^= 0xFF;
                        }
                        return f;
                    });
                }
            });
            // This replaces the coach's own port set by StartCoach, so the app reaches the coach
            // only through the proxy.
            Peripheral(((IPEndPoint)proxy.LocalEndpoint).Port);
            Run(coach, () =>
            {
                try
                {
                    SignInAndConnect("23-BTCRC-3");
                    var wizard = Wizard<NoWifiCoachConfigurationPageViewModel>(new NavigationParameters { { ParameterKeys.ConfigurationStep, ConfigurationStep.ConnectToWifi } });
                    Assert.True(WaitFor(() => wizard.IsReady && wizard.ButtonText == "Install Software"));
                    // No to the retry prompt, so the app should cancel the update rather than
                    // start it again.
                    AlertAnswer = false;
                    Tap(wizard.NextStep);
                    Assert.True(WaitFor(() => { lock (Alerts) return Alerts.Contains("Software Update Failure: The upgrading of the coach's software failed.  Would you like to try again?"); }, 40000), string.Join("\n", Alerts));
                    // Answered No: the app ends the update.
                    Assert.True(WaitFor(() => wizard.ErrorLabel == "Cancelling software update..."));
                }
                finally
                {
                    // Stopping the listener makes the pending accept throw, which ends the
                    // background accept loop.
                    proxy.Stop();
                }
            });
        }

        /// <summary>
        /// Pump forwards every frame through change until the source returns null or throws, then
        /// disposes the other link, so a close on one side closes the other too.
        /// </summary>
        static async Task Pump(WireLink from, WireLink to, Func<WireFrame, WireFrame> change)
        {
            try
            {
                WireFrame frame;
                // A null frame from ReceiveAsync ends the loop the same way a thrown exception
                // does.
                while ((frame = await from.ReceiveAsync()) != null)
                {
                    to.Send(change(frame));
                }
            }
            catch (Exception)
            {
            }
            to.Dispose();
        }
    }
}
