/*
 * Drives the app's coach features end to end. Each Fact starts a CoachDevice, signs in and
 * connects through the app's BLE layer. It then works the coach pages, settings and wizard through
 * view models, and ends the app and the coach in finally. StartCoach publishes the coach's BLE
 * port in the BLE_PERIPHERALS environment variable for the app's scan; setting it again replaces
 * the list, so a test with two coaches sets both itself. SignInAndConnect, Connect and BootPage
 * form the shared path to a loaded boot page, and Press acts as one touch on a widget. Alerts and
 * prompts are answered ahead of time through AlertAnswer and PromptAnswer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Coach;
using IxsaTec.Settings;
using MivaZo;
using MivaZo.ComponentViewModels;
using MivaZo.ComponentViewModels.Widgets;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static IxsaRia.Tests.AppHarness;

namespace IxsaRia.Tests
{
    /// <summary>The coach jobs: the app's own code over the Plugin.BLE stand-in to a coach stand-in.</summary>
    [Collection("App")]
    public class CoachJobTests
    {
        /// <summary>
        /// The ports in the options are 0, and the address is built from coach.BlePort read after
        /// Start, so the app is pointed at the port the started coach reports. Each call replaces
        /// BLE_PERIPHERALS with this coach alone. The passcode defaults to 123, which the keypad
        /// test types as keys 1, 2, 3.
        /// </summary>
        internal static CoachDevice StartCoach(string name, bool configured = true, int passcode = 123)
        {
            var coach = new CoachDevice(new CoachOptions { Type = 1, Name = name, Configured = configured, SystemId = 1, Passcode = passcode, BlePort = 0, LanPort = 0, UiFolder = Path.Combine(AppContext.BaseDirectory, "CloudServerData", "ui") });
            coach.Start();
            Environment.SetEnvironmentVariable("BLE_PERIPHERALS", $"{IPAddress.Loopback}:{coach.BlePort}");
            return coach;
        }

        /// <summary>
        /// This is looked up through DependencyService on each use.
        /// </summary>
        private static IAppSettingsAccess Settings => DependencyService.Get<IAppSettingsAccess>();

        /// <summary>Signs in, then connects to the coach as Connect does.</summary>
        internal static void SignInAndConnect(string coachName, string user = "admin@example.com", string password = "admin123", bool newPhone = true)
        {
            // With newPhone false the running app is kept, as after access removal, when it is
            // already back on the login page.
            if (newPhone)
            {
                Launch();
            }
            var login = ViewModel<LoginPageViewModel>();
            login.Email = user;
            login.Password = password;
            Tap(login.Login);
            Connect(coachName);
        }

        /// <summary>
        /// Finds the coach on PairedDevicesPage (the app scans when nothing is paired; else the user
        /// taps Add and confirms pairing mode) and selects it. A software update offered on
        /// connecting is put off.
        /// </summary>
        internal static void Connect(string coachName)
        {
            var devices = Open<PairedDevicesPageViewModel>();
            // Finds the coach by name across the grouped list, on the UI thread, and gives null
            // until it is listed.
            AvailableDeviceViewModel Coach() => OnUi(() => devices.BluetoothDevices.Items.SelectMany(group => group).FirstOrDefault(d => d.Name == coachName));
            // Waits up to 15 s for a finished, non-empty device list before deciding whether a
            // scan is needed.
            Assert.True(WaitFor(() => !devices.IsBusy && OnUi(() => devices.BluetoothDevices.Items.Count) > 0, 15000), "no device list");
            if (Coach() == null)
            {
                // Yes confirms the pairing-mode alert that Add raises.
                AlertAnswer = true;
                Tap(devices.DiscoverCommand);
                Assert.True(WaitFor(() => Coach() != null && !devices.IsBusy, 15000), "the scan did not find " + coachName);
            }
            // From here on the answer is no, so a software update offered on connecting is put
            // off.
            AlertAnswer = false;
            Tap(Coach().SelectCommand);
            // Connecting counts as done once the page view model is shown.
            Open<PageViewViewModel>(15000);
        }

        internal static PageViewViewModel BootPage()
        {
            var pages = Open<PageViewViewModel>(15000);
            // Page 1 is the boot page. The failure text reports the page, busy, updating, the
            // message and the alerts, to show where the load stuck.
            Assert.True(WaitFor(() => pages.Page?.PageNumber == 1 && !pages.IsBusy, 15000), $"the boot page did not open: page {pages.Page?.PageNumber}, busy {pages.IsBusy}, updating {pages.IsUpdating}, {pages.UserMessage}; alerts: " + string.Join(" | ", Alerts));
            return pages;
        }

        [Fact]
        public void ConnectingToAScannedCoachGetsItsDetailsAndOpensTheDownloadedBootPage()
        {
            var coach = StartCoach("23-COACH-1");
            try
            {
                SignInAndConnect("23-COACH-1");
                var pages = BootPage();
                // The connected coach's name and UI id end up in the app settings.
                Assert.Equal("23-COACH-1", Settings.ConnectedCoachName);
                Assert.Equal(1, Settings.CurrentUIId);
                // Page 2 is already stored while page 1 is shown, so the whole UI was downloaded,
                // not only the shown page.
                Assert.False(string.IsNullOrEmpty(Settings.GetPage(2)));
                Assert.NotEmpty(OnUi(() => pages.Widgets.ToList()));
            }
            finally
            {
                End(coach);
            }
        }

        [Fact]
        public void APressOnAButtonTogglesItOnTheCoachAndThePageStatusBringsBackTheCount()
        {
            var coach = StartCoach("23-COACH-2");
            try
            {
                SignInAndConnect("23-COACH-2");
                var pages = BootPage();
                // In this UI, 101 is the button and 104 is the numeric counter.
                var button = OnUi(() => pages.Widgets.OfType<ButtonWidgetViewModel>().First(w => w.Widget.Id == 101));
                var counter = OnUi(() => pages.Widgets.OfType<NumericWidgetViewModel>().First(w => w.Widget.Id == 104));
                // The page status brings the coach's count: the hold switch's press on loading counted once.
                Assert.True(WaitFor(() => counter.Value == 1 && !button.IsOn), $"counter {counter.Value}, on {button.IsOn}");

                // Each press counts on the coach and toggles the button; the page status and the
                // state request after the release bring both back.
                for (int presses = 1; presses <= 2; presses++)
                {
                    Tap(button.DownCommand);
                    Tap(button.UpCommand);
                    // After press 1 the counter reads 2 and the button is on; after press 2 it
                    // reads 3 and is off. IgnoreUpdates must also be clear again.
                    Assert.True(WaitFor(() => counter.Value == 1 + presses && button.IsOn == (presses == 1) && !button.IgnoreUpdates), $"counter {counter.Value}, on {button.IsOn}");
                }
            }
            finally
            {
                End(coach);
            }
        }

        [Fact]
        public void ANewCoachIsNamedThenJoinsAWifiNetworkAfterAWrongPassword()
        {
            // With configured false, connecting opens the configuration wizard instead of the
            // coach pages.
            var coach = StartCoach("23-NEWCOACH-3", configured: false);
            var prompts = 0;
            // Counts every prompt and leaves the right password as the answer; two prompts are
            // expected, one for the refused password and one for the accepted one.
            Action<PromptArguments> secondTry = args => { prompts++; PromptAnswer = "shop5678"; };
            try
            {
                SignInAndConnect("23-NEWCOACH-3");
                var wizard = Open<CoachConfigurationPageViewModel>(15000);
                Tap(wizard.NextStep);
                var naming = Open<CoachNamePageViewModel>();
                // An Admin picks the manufacturer first: the first in the list.
                Assert.True(WaitFor(() => naming.ManufacturerOptions?.Count > 0), "no manufacturers");
                // Each picker is set on the UI thread, and the test waits for the next list to
                // fill before choosing from it.
                Launcher.Run(() => naming.ManufacturerSelectedIndex = 0);
                Assert.True(WaitFor(() => naming.YearOptions?.Count > 0), "no years");
                Launcher.Run(() => naming.YearSelectedItem = naming.YearOptions[0]);
                Launcher.Run(() => naming.ModelSelectedItem = naming.ModelOptions[0]);
                // The option picker is set only when it is shown.
                Launcher.Run(() => { if (naming.ShowOption) naming.OptionSelectedItem = naming.OptionOptions[0]; });
                Launcher.Run(() => naming.UnitNumber = "7");
                // The built coach name is the failure message, so a failure shows what was built.
                Assert.True(naming.NameReady, naming.CoachName);
                Tap(naming.SetName);

                wizard = Open<CoachConfigurationPageViewModel>(15000);
                Assert.Equal("Connect to Network", wizard.ButtonText);
                Tap(wizard.NextStep);
                var wifi = Open<AvailableWifiNetworksPageViewModel>();
                NetworkViewModel Network(string name) => OnUi(() => wifi.AvailableNetworks.FirstOrDefault(n => n.Name == name));
                Assert.True(WaitFor(() => Network("Workshop") != null), "no network list");
                // The order is the coach's own list, and the remembered Depot is not in it.
                Assert.Equal(new[] { "CoachNet", "Workshop", "Guest" }, OnUi(() => wifi.AvailableNetworks.Select(n => n.Name).ToArray()));

                // A remembered network out of reach is forgotten on the coach.
                var depot = OnUi(() => wifi.RememberedNetworks.Single());
                Assert.Equal("Depot", depot.Name);
                // Yes confirms forgetting Depot.
                AlertAnswer = true;
                Tap(depot.SelectCommand);
                Assert.True(WaitFor(() => OnUi(() => wifi.RememberedNetworks.Count) == 0), "Depot is still remembered");

                // The first password offered is wrong; secondTry then leaves the right one for the
                // retry.
                PromptAnswer = "wrong";
                Launcher.Prompt += secondTry;
                Tap(Network("Workshop").SelectCommand);

                // The coach refuses the wrong password, the app asks again, the right one joins and
                // the wizard goes on.
                wizard = Open<CoachConfigurationPageViewModel>(15000);
                Assert.Equal("Install Software", wizard.ButtonText);
                // The wizard waits until the coach reaches the server.
                Assert.True(WaitFor(() => wizard.IsReady && wizard.MessageLabel == ""), wizard.MessageLabel);
                Assert.Equal(2, prompts);
                Assert.Equal("Workshop", SolreDor.CommunicationCenter.GetInstance().CoachInternetInformation.WifiName);
            }
            finally
            {
                // Launcher.Prompt is shared, so the handler is removed even when the test fails.
                Launcher.Prompt -= secondTry;
                End(coach);
            }
        }

        [Fact]
        public void WithLocationOffTheScanAsksToTurnItOnAndThenFindsTheCoach()
        {
            var coach = StartCoach("23-COACH-7");
            // Location is reported off for this test and the variable is cleared in finally, so
            // later tests do not inherit it.
            Environment.SetEnvironmentVariable("ANDROID_LOCATION", "off");
            try
            {
                Launch();
                var login = ViewModel<LoginPageViewModel>();
                login.Email = "admin@example.com";
                login.Password = "admin123";
                Tap(login.Login);
                // The app scans at once when nothing is paired; else the user taps Add.
                if (!WaitFor(() => AppHarness.Shown()?.BindingContext is EnableLocationViewModel, 8000))
                {
                    Tap(ViewModel<PairedDevicesPageViewModel>().DiscoverCommand);
                }
                // Tapping the enable command must lead back to the paired devices page.
                var location = Open<EnableLocationViewModel>();
                Tap(location.EnableLocationCommand);
                var devices = Open<PairedDevicesPageViewModel>();
                bool Found() => !devices.IsBusy && OnUi(() => devices.BluetoothDevices.Items.SelectMany(group => group).Any(d => d.Name == "23-COACH-7"));
                // If the coach is not listed within 8 s, a scan is started by hand; the final wait
                // allows 15 s.
                if (!WaitFor(Found, 8000))
                {
                    Tap(devices.DiscoverCommand);
                }
                Assert.True(WaitFor(Found, 15000), "the scan did not find the coach");
            }
            finally
            {
                Environment.SetEnvironmentVariable("ANDROID_LOCATION", null);
                End(coach);
            }
        }

        /// <summary>Presses a widget of the shown coach page by its id, as a touch does.</summary>
        internal static void Press(PageViewViewModel pages, int id)
        {
            // Down, then Up, as one touch. First throws if the page has no button with this id.
            var widget = OnUi(() => pages.Widgets.OfType<ButtonWidgetViewModel>().First(w => w.Widget.Id == id));
            Tap(widget.DownCommand);
            Tap(widget.UpCommand);
        }

        [Fact]
        public void TheKeypadsPasscodeIsTheConnectedCoachsAndOpensTheIdSetupPage()
        {
            // The second coach, with passcode 789, starts first; 23-COACH-8 keeps the default 123.
            var other = StartCoach("23-COACH-13", passcode: 789);
            var coach = StartCoach("23-COACH-8");
            // StartCoach left only the last coach listed, so both coaches are listed here.
            Environment.SetEnvironmentVariable("BLE_PERIPHERALS", $"{IPAddress.Loopback}:{coach.BlePort},{IPAddress.Loopback}:{other.BlePort}");
            // The boot page once the page status has filled the keypad's numeric (104).
            PageViewViewModel Ready()
            {
                var pages = BootPage();
                // Waits until the numeric 104 holds a value above 0.
                Assert.True(WaitFor(() => OnUi(() => pages.Widgets.OfType<NumericWidgetViewModel>().First(w => w.Widget.Id == 104).Value) > 0), "no page status");
                return pages;
            }
            // Keys 1 (105), 2 (123), 3 (124) or 7, 8, 9 (114-116), then Enter (106).
            void Enter(PageViewViewModel pages, params int[] keys)
            {
                // Enter (106) is appended, so every entry ends the way a user would end it.
                foreach (var id in keys.Append(106))
                {
                    Press(pages, id);
                }
            }
            try
            {
                SignInAndConnect("23-COACH-8");
                var pages = Ready();
                // 123 is this coach's passcode, so page 2 opens.
                Enter(pages, 105, 123, 124);
                Assert.True(WaitFor(() => pages.Page?.PageNumber == 2), $"page {pages.Page?.PageNumber}");

                // A second coach of the same system, on the widgets cached from the first.
                Menu("Connect to System");
                Connect("23-COACH-13");
                pages = Ready();
                // Waits for the second coach's passcode, 789, so the keys below are checked
                // against it.
                Assert.True(WaitFor(() => Settings.GetSystemPasscode() == 789), "no details from the second coach");
                Enter(pages, 105, 123, 124);
                // Alerts is read under its lock.
                Assert.True(WaitFor(() => { lock (Alerts) return Alerts.Any(a => a.StartsWith("Invalid Passcode!")); }), string.Join(" | ", Alerts));
                // 7, 8, 9 make 789, the second coach's passcode.
                Enter(pages, 114, 115, 116);
                Assert.True(WaitFor(() => pages.Page?.PageNumber == 2), $"page {pages.Page?.PageNumber}");
            }
            finally
            {
                // The second coach is stopped here, because End is given only the first.
                other.Stop();
                End(coach);
            }
        }

        [Fact]
        public void AMemoryMapLoadWaitsForTheCoachsAnswerAndComesBackToThePage()
        {
            var coach = StartCoach("23-COACH-9");
            try
            {
                SignInAndConnect("23-COACH-9");
                var pages = BootPage();
                // Key 4 (118), then the memory-map load (126): "fload 1 4".
                Press(pages, 118);
                Press(pages, 126);
                // The load must first show the updating state, then return to page 1 with no alert
                // from the coach.
                Assert.True(WaitFor(() => pages.IsUpdating), "the load did not wait for the coach");
                Assert.True(WaitFor(() => !pages.IsUpdating && pages.Page?.PageNumber == 1), "the page did not come back");
                lock (Alerts) Assert.DoesNotContain(Alerts, a => a.StartsWith("Response from coach"));
            }
            finally
            {
                End(coach);
            }
        }

        [Fact]
        public void TheConfigurationWidgetHidesAndShowsTheJcmdButtonWhosePressCountsOnTheCoach()
        {
            var coach = StartCoach("23-COACH-10");
            try
            {
                SignInAndConnect("23-COACH-10");
                var pages = BootPage();
                var counter = OnUi(() => pages.Widgets.OfType<NumericWidgetViewModel>().First(w => w.Widget.Id == 104));
                Assert.True(WaitFor(() => counter.Value > 0), "no page status");
                // The count is taken before the press, and the check expects exactly one more.
                var count = counter.Value;
                Press(pages, 117);
                Assert.True(WaitFor(() => counter.Value == count + 1), $"counter {counter.Value}");

                // The coach keeps the flag and sends it back; the page is built again without the button.
                bool Shown() => OnUi(() => pages.Widgets.Any(w => w.Widget.Id == 117 && w.IsDisplayed));
                // Each press of 121 flips whether 117 is displayed.
                Press(pages, 121);
                Assert.True(WaitFor(() => !Shown()), "the JCMD button is still shown");
                Press(pages, 121);
                Assert.True(WaitFor(Shown), "the JCMD button is not shown again");
            }
            finally
            {
                End(coach);
            }
        }

        /// <summary>
        /// Walks the logical tree depth first, each child before its own children; the element
        /// itself is not included.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// Gives the first VideoView under the element, or null when the page has none.
        /// </summary>
        private static LibVLCSharp.Forms.Shared.VideoView Video(Element element) => Descendants(element).OfType<LibVLCSharp.Forms.Shared.VideoView>().FirstOrDefault();

        [Fact]
        public void TheImageWidgetIsDrawnWithItsImageAtItsPlaceAndSize()
        {
            var coach = StartCoach("23-COACH-14");
            try
            {
                SignInAndConnect("23-COACH-14");
                var pages = BootPage();
                var widget = OnUi(() => pages.Widgets.OfType<ImageWidgetViewModel>().Single(w => w.Widget.Id == 108));
                // The drawn image is found through its binding to the widget's image; Single fails
                // if there is none or more than one.
                var image = OnUi(() => Descendants(AppHarness.Shown()).OfType<MR.Gestures.Image>().Single(i => i.BindingContext == widget.Image));
                Assert.Equal("logo.png", Path.GetFileName(OnUi(() => ((FileImageSource)image.Source).File)));
                // The layout bounds must equal the widget's x, y, width and height.
                Assert.Equal(new Rectangle(widget.Widget.locationX, widget.Widget.locationY, widget.Widget.screenWidth, widget.Widget.screenHeight), OnUi(() => AbsoluteLayout.GetLayoutBounds(image)));
            }
            finally
            {
                End(coach);
            }
        }

        [Fact]
        public void ANewUiFromTheCoachStopsTheHeartbeatsOfTheHoldSwitchesItDrops()
        {
            var coach = StartCoach("23-COACH-15");
            try
            {
                SignInAndConnect("23-COACH-15");
                var pages = BootPage();
                // Looked up again on each call, because a new UI builds new view models.
                ButtonWidgetViewModel Hold() => OnUi(() => pages.Widgets.OfType<ButtonWidgetViewModel>().Single(w => w.Widget.Id == 103));
                var old = Hold();
                // Asks the CoachDevice to change to UI 1, which must report true.
                Assert.True(coach.ChangeUi(1));
                // The dropped hold switch's token must be cancelled, which stops its heartbeats.
                Assert.True(WaitFor(() => old.Source.IsCancellationRequested, 15000), "the old hold switch still beats");
                pages = BootPage();
                // The rebuilt page holds a new hold switch view model whose token is not
                // cancelled.
                Assert.NotSame(old, Hold());
                Assert.False(Hold().Source.IsCancellationRequested);
            }
            finally
            {
                End(coach);
            }
        }

        [Fact]
        public void ACameraSavedForAcam1PlaysWhenItsButtonIsPressed()
        {
            var coach = StartCoach("23-COACH-11");
            try
            {
                SignInAndConnect("23-COACH-11");
                BootPage();
                Menu("Settings");
                var settings = Open<SettingsPageViewModel>();
                Tap(OnUi(() => settings.Settings.Items.SelectMany(group => group).First(item => item.Name == "Video Source Configuration").SelectCommand));
                var camera = Open<CameraPageViewModel>();
                // The app saves the UI's images in its own files folder, in the phone's data folder.
                var url = new Uri(Path.Combine(Environment.GetEnvironmentVariable("ANDROID_DATA_DIR"), "files", ".local", "share", "logo.png")).AbsoluteUri;
                // Waits for a custom converter option to choose from.
                Assert.True(WaitFor(() => camera.VideoConfigurationOptions?.Any(o => o.IsCustom) == true), "no converters");
                Launcher.Run(() =>
                {
                    camera.Action = "ACAM 1";
                    camera.SelectedVideoConfiguration = camera.VideoConfigurationOptions.First(o => o.IsCustom);
                    camera.Url = url;
                });
                Tap(camera.SaveCommand);
                Open<VideoConfigurationPageViewModel>();
                // The system back leaves the page, whose view model then stops taking the coach's
                // messages: the coach page's device information shows the update offer once.
                Launcher.Run(() => Application.Current.MainPage.SendBackButtonPressed());
                Open<SettingsPageViewModel>();
                // Cleared, so the count below sees only the alerts raised by reopening Coach
                // Pages.
                lock (Alerts) Alerts.Clear();

                Menu("Coach Pages");
                var pages = BootPage();
                Assert.True(WaitFor(() => { lock (Alerts) return Alerts.Any(a => a.StartsWith("Software update ready")); }), "no offer");
                // One more second gives a second offer time to appear before exactly one is
                // required.
                System.Threading.Thread.Sleep(1000);
                lock (Alerts) Assert.Single(Alerts, a => a.StartsWith("Software update ready"));
                void Play()
                {
                    Press(pages, 102);
                    // 102 leads to page 2, which must also grant local video access.
                    Assert.True(WaitFor(() => pages.Page?.PageNumber == 2 && pages.HasLocalVideoAccess), "page 2 without video access");
                    Press(pages, 202);
                    // 202 starts the camera, which must reach VLC's Playing state within 15 s and
                    // play the saved URL.
                    Assert.True(WaitFor(() => OnUi(() => Video(AppHarness.Shown())?.MediaPlayer?.State) == LibVLCSharp.Shared.VLCState.Playing, 15000), "the camera does not play");
                    Assert.Equal(url, OnUi(() => Video(AppHarness.Shown()).MediaPlayer.Media.Mrl));
                }
                Play();

                // Page 1, then Coach Pages again: the new page view shows page 2 from the cached
                // layout, and the camera plays there too.
                Press(pages, 201);
                Assert.True(WaitFor(() => pages.Page?.PageNumber == 1), $"page {pages.Page?.PageNumber}");
                Menu("Coach Pages");
                pages = BootPage();
                Play();

                // Deleting the only camera deletes it on the coach too: its list comes back empty,
                // which opens a new camera's setup.
                void OpenVideoSources()
                {
                    Menu("Settings");
                    var shown = Open<SettingsPageViewModel>();
                    Tap(OnUi(() => shown.Settings.Items.SelectMany(group => group).First(item => item.Name == "Video Source Configuration").SelectCommand));
                }
                OpenVideoSources();
                var list = Open<VideoConfigurationPageViewModel>();
                // The list must show just the saved camera, with loading finished.
                Assert.True(WaitFor(() => OnUi(() => list.Cameras.Count) == 1 && !list.IsBusy), "the camera is not listed");
                Tap(OnUi(() => list.Cameras.Single().CameraPage));
                // Yes confirms the delete.
                AlertAnswer = true;
                Tap(Open<CameraPageViewModel>().DeleteCommand);
                // After the delete the list page is shown again, and it is empty.
                Assert.True(WaitFor(() => OnUi(() => list.Cameras.Count) == 0 && Shown()?.BindingContext == list), "the camera is still listed");
                OpenVideoSources();
                Open<CameraPageViewModel>();
            }
            finally
            {
                End(coach);
            }
        }

        [Fact]
        public void AfterTheCoachRemovesAccessTheNextSignInOpensConnectToSystemAndTheCoachTakesTheUserAgain()
        {
            var coach = StartCoach("23-COACH-12");
            try
            {
                SignInAndConnect("23-COACH-12");
                BootPage();
                // The CoachDevice drops this phone's access and returns true when it did.
                Assert.True(coach.RemovePhoneAccess());
                Assert.True(WaitFor(() => { lock (Alerts) return Alerts.Any(a => a.StartsWith("Access Removed")); }), string.Join(" | ", Alerts));
                // The app is back on the login page.
                ViewModel<LoginPageViewModel>();
                // The coach has no users left, so it takes the user on again.
                SignInAndConnect("23-COACH-12", newPhone: false);
                BootPage();
            }
            finally
            {
                End(coach);
            }
        }

        [Fact]
        public void TheUsersListShowsTheOwnerWhoGivesUpTheOwnerRole()
        {
            var coach = StartCoach("23-COACH-4");
            try
            {
                SignInAndConnect("23-COACH-4");
                BootPage();
                Menu("Users");
                var users = Open<UsersPageViewModel>();
                // Waits for the list to load with the signed-in admin in it.
                Assert.True(WaitFor(() => !users.IsBusy && OnUi(() => users.Users.Any(u => u.Username == "admin@example.com"))), "no users");
                var admin = OnUi(() => users.Users.Single());
                // The admin is the only user and holds the Owner role.
                Assert.Equal("Owner", admin.CoachRole);

                Tap(admin.UserPage);
                var user = Open<UserPageViewModel>();
                Assert.True(user.OwnerRole);
                // Clearing the role is a property set on the UI thread, and the coach must confirm
                // it before the role shows as changed.
                Launcher.Run(() => user.OwnerRole = false);
                Assert.True(WaitFor(() => !SolreDor.CommunicationCenter.GetInstance().IsOwner()), "the coach did not confirm the role");

                Tap(user.BackToUsers);
                users = Open<UsersPageViewModel>();
                // Back on the list, the admin's role now reads Guest.
                Assert.True(WaitFor(() => OnUi(() => users.Users.FirstOrDefault(u => u.Username == "admin@example.com")?.CoachRole) == "Guest"), "the role did not change on the coach");
            }
            finally
            {
                End(coach);
            }
        }
    }
}
