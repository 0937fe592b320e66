/*
 * Runs the app through Launcher and AppHarness over several starts in one test process. The first
 * test checks where a start ends when there is no stored profile and when a stored sign-in fails.
 * The second checks that a second start shows the coach's page again from the same widgets. The
 * third checks that a sleep and a resume leave exactly one working link. The App collection keeps
 * these tests from running in parallel with other App tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using IxsaRia.Droid;
using IxsaRia.Views;
using IxsaTec.Settings;
using MivaZo;
using MivaZo.ComponentViewModels.Widgets;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace IxsaRia.Tests
{
    [Collection("App")]
    public class StartTests
    {
        /// <summary>
        /// Returns the page on top of the navigation stack, or MainPage itself when it is not a
        /// NavigationPage; the read happens inside Launcher.Run.
        /// </summary>
        private static Page Shown()
        {
            Page page = null;
            Launcher.Run(() => page = Application.Current.MainPage is NavigationPage stack ? stack.CurrentPage : Application.Current.MainPage);
            return page;
        }

        [Fact]
        public void TheAppOpensOnMainPageAndEndsOnLogInWithoutAWorkingSignIn()
        {
            Environment.SetEnvironmentVariable("ANDROID_DATA_DIR", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // Port 0 lets the OS pick a free loopback port, and the web root points the app's
            // cloud calls at it, so the test can hold and then drop the sign-in connection.
            var cloud = new TcpListener(IPAddress.Loopback, 0);
            cloud.Start();
            GlobalConfig.WebRoot = $"http://{IPAddress.Loopback}:{((IPEndPoint)cloud.LocalEndpoint).Port}";

            // No stored profile: Log In.
            Launcher.Launch(typeof(MainActivity).Assembly);
            Assert.True(SpinWait.SpinUntil(() => Shown() is LoginPage, 5000));
            // Storing a profile before quitting makes the next launch try to sign in with it.
            DependencyService.Get<IAppSettingsAccess>().SetUserInformation(new SoldeVo.UserProfile { UserName = "user@example.com", Password = "secret" });
            Launcher.Quit();

            // A stored profile: MainPage while it signs in; the cloud hangs up, so Log In.
            Launcher.Launch(typeof(MainActivity).Assembly);
            var signIn = cloud.AcceptTcpClientAsync();
            Assert.True(signIn.Wait(5000));
            // MainPage is checked while the accepted connection is still open and unanswered.
            Assert.IsType<MainPage>(Shown());
            // Closing the connection without any reply fails the sign-in, which must end on Log
            // In.
            signIn.Result.Close();
            cloud.Stop();
            Assert.True(SpinWait.SpinUntil(() => Shown() is LoginPage, 5000));
            Launcher.Quit();
        }

        [Fact]
        public void ASecondStartSignsInAgainAndShowsTheCachedCoachsPage()
        {
            // Each start is a new process: the widget cache in memory starts empty.
            void NewProcess()
            {
                // Both caches are static fields, so Launcher.Quit alone leaves them filled.
                PageViewViewModel.CachedWidgets.Clear();
                PageViewViewModel.CachedWidgetGroups.Clear();
            }
            // A press on button 101 counts on the coach; numeric 104 shows the count.
            void Press(PageViewViewModel page, double count)
            {
                var counter = AppHarness.OnUi(() => page.Widgets.OfType<NumericWidgetViewModel>().First(w => w.Widget.Id == 104));
                CoachJobTests.Press(page, 101);
                // Waits for exactly one more than the count given, e.g. 7 before the press means 8
                // after it.
                Assert.True(AppHarness.WaitFor(() => counter.Value == count + 1), $"counter {counter.Value}");
            }
            var coach = CoachJobTests.StartCoach("23-COACH-5");
            try
            {
                NewProcess();
                CoachJobTests.SignInAndConnect("23-COACH-5");
                var first = CoachJobTests.BootPage();
                // The widget count of the first boot page is kept to compare with the page after
                // the restart.
                var zones = AppHarness.OnUi(() => first.Widgets.Count);
                Thread.Sleep(1000);
                var count = AppHarness.OnUi(() => first.Widgets.OfType<NumericWidgetViewModel>().First(w => w.Widget.Id == 104).Value);
                Press(first, count);
                Launcher.Quit();
                // The release still queued goes out before the next start closes the leftover hub.
                Thread.Sleep(500);

                NewProcess();
                // There is no SignInAndConnect call this time, so the boot page has to come from
                // the second start by itself.
                AppHarness.Launch(newPhone: false);
                var pages = CoachJobTests.BootPage();
                Assert.Equal(zones, AppHarness.OnUi(() => pages.Widgets.Count));
                // FirstOrDefault with ?.Value lets the wait poll before widget 104 exists; it must
                // reach count + 1, the value left by the press before quitting.
                Assert.True(AppHarness.WaitFor(() => AppHarness.OnUi(() => pages.Widgets.OfType<NumericWidgetViewModel>().FirstOrDefault(w => w.Widget.Id == 104)?.Value) == count + 1), "no page status");
                // A second press must move the counter from count + 1 to count + 2, proving the
                // restarted link carries presses as well as status.
                Press(pages, count + 1);
            }
            finally
            {
                AppHarness.End(coach);
            }
        }

        [Fact]
        public void ResumingAfterTheSleepDisconnectMakesOneLink()
        {
            var coach = CoachJobTests.StartCoach("23-COACH-6");
            try
            {
                CoachJobTests.SignInAndConnect("23-COACH-6");
                CoachJobTests.BootPage();
                // StopDelay is a private instance field of App, set to 500 by reflection so the
                // disconnect after Sleep comes within the wait.
                Launcher.Run(() => typeof(App).GetField("StopDelay", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Application.Current, 500));
                Launcher.Sleep();
                Assert.True(AppHarness.WaitFor(() => !SolreDor.CommunicationCenter.GetInstance().IsBluetoothConnected), "the sleep did not disconnect");
                Thread.Sleep(500);
                // Clearing the alerts means the final check counts only alerts raised after the
                // resume.
                lock (AppHarness.Alerts) AppHarness.Alerts.Clear();

                Launcher.Resume();
                Assert.True(AppHarness.WaitFor(() => SolreDor.CommunicationCenter.GetInstance().IsBluetoothConnected), "the resume did not connect");
                var pages = CoachJobTests.BootPage();
                var button = AppHarness.OnUi(() => pages.Widgets.OfType<ButtonWidgetViewModel>().First(w => w.Widget.Id == 101));
                var counter = AppHarness.OnUi(() => pages.Widgets.OfType<NumericWidgetViewModel>().First(w => w.Widget.Id == 104));
                // Page status counts as arrived once the counter is above zero and the button no
                // longer ignores updates.
                Assert.True(AppHarness.WaitFor(() => counter.Value > 0 && !button.IgnoreUpdates), "no page status");
                Thread.Sleep(1000);
                var count = counter.Value;
                CoachJobTests.Press(pages, 101);
                Assert.True(AppHarness.WaitFor(() => counter.Value > count), "the press did not reach the coach");
                // The extra second lets a duplicate press arrive; a press sent twice would show
                // count + 2 instead of count + 1.
                Thread.Sleep(1000);
                Assert.Equal(count + 1, counter.Value);
                // At most one software update alert may follow the resume.
                Assert.True(AppHarness.Alerts.Count(alert => alert.StartsWith("Software update ready")) <= 1, string.Join(" | ", AppHarness.Alerts));
            }
            finally
            {
                // End runs in finally, so the coach is ended even after a failed assertion.
                AppHarness.End(coach);
            }
        }
    }
}
