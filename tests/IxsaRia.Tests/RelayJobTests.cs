using System;
using System.IO;
using System.Linq;
using System.Net;
using Coach;
using MivaZo;
using MivaZo.ComponentViewModels;
using MivaZo.ComponentViewModels.Widgets;
using SolreDor;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static IxsaRia.Tests.AppHarness;

namespace IxsaRia.Tests
{
    [Collection("App")]
    public class RelayJobTests
    {
        /// <summary>Signs in, selects the coach on PairedDevicesPage and waits for its boot page.</summary>
        private static PageViewViewModel SignInAndConnect(string coachName)
        {
            Launch();
            var login = ViewModel<LoginPageViewModel>();
            login.Email = "admin@example.com";
            login.Password = "admin123";
            Tap(login.Login);
            var devices = ViewModel<PairedDevicesPageViewModel>();
            AvailableDeviceViewModel Coach() => OnUi(() => devices.BluetoothDevices.Items.SelectMany(group => group).FirstOrDefault(d => d.Name == coachName));
            if (!WaitFor(() => Coach() != null, 3000))
            {
                Tap(devices.DiscoverCommand);
            }
            Assert.True(WaitFor(() => Coach() != null && !devices.IsBusy), "the scan did not find " + coachName);
            Tap(Coach().SelectCommand);
            // The coach's first user is its owner, who is offered the cloud's coach software: "Wait", so the coach does not restart.
            AlertAnswer = false;
            var pages = Open<PageViewViewModel>(15000);
            Assert.True(WaitFor(() => pages.Page?.PageNumber == 1 && OnUi(() => pages.Widgets.Count) > 0, 15000), "the boot page did not open; alerts: " + string.Join(" | ", Alerts));
            return pages;
        }

        private static T Widget<T>(PageViewViewModel pages, int id) where T : WidgetViewModel => OnUi(() => pages.Widgets.OfType<T>().First(w => w.Widget.Id == id));

        private static void Press(FunctionalWidgetViewModel button)
        {
            Tap(button.DownCommand);
            Tap(button.UpCommand);
        }

        [Fact]
        public void OutOfRangeTheAppControlsTheCoachThroughTheRelayAndBackInRangeOverBluetooth()
        {
            var coach = new CoachDevice(new CoachOptions { Type = 1, Name = "23-RELAY-1", SystemId = 1, UiFolder = Path.Combine(AppContext.BaseDirectory, "CloudServerData", "ui") });
            coach.Start();
            Environment.SetEnvironmentVariable("BLE_PERIPHERALS", $"{IPAddress.Loopback}:{coach.BlePort}");
            try
            {
                Assert.True(WaitFor(() => coach.JoinedRelay), "the coach did not join the relay");
                var pages = SignInAndConnect("23-RELAY-1");
                var center = CommunicationCenter.GetInstance();
                Assert.True(center.IsBluetoothConnected);

                coach.GoOutOfRange();
                Assert.True(WaitFor(() => center.IsInternetConnected && !center.IsBluetoothConnected, 20000), "the app did not connect through the relay; alerts: " + string.Join(" | ", Alerts));

                // Widget 101 is internet-enabled: its press reaches the coach, which counts up the page's numeric widget 104.
                var numeric = Widget<NumericWidgetViewModel>(pages, 104);
                var before = numeric.Value;
                Press(Widget<ButtonWidgetViewModel>(pages, 101));
                Assert.True(WaitFor(() => numeric.Value > before), "the coach's new value did not come back through the relay");

                // Widget 110 is not internet-enabled: the app refuses it.
                Press(Widget<ButtonWidgetViewModel>(pages, 110));
                Assert.True(WaitFor(() => { lock (Alerts) return Alerts.Contains("Not internet-enabled: Sorry, this feature can only be controlled within Bluetooth range of your Coach."); }), "no refusal; alerts: " + string.Join(" | ", Alerts));

                // Back in range, the Bluetooth retry the view model started on the loss (30 s; the app has no sooner trigger) takes the coach back.
                coach.ComeBackInRange();
                Assert.True(WaitFor(() => center.IsBluetoothConnected && !center.IsInternetConnected, 45000), "the app did not return to Bluetooth");
            }
            finally
            {
                End(coach);
            }
        }
    }
}
