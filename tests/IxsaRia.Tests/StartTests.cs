using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IxsaRia.Droid;
using IxsaRia.Views;
using IxsaTec.Settings;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace IxsaRia.Tests
{
    [Collection("App")]
    public class StartTests
    {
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
            var cloud = new TcpListener(IPAddress.Loopback, 0);
            cloud.Start();
            GlobalConfig.WebRoot = $"http://{IPAddress.Loopback}:{((IPEndPoint)cloud.LocalEndpoint).Port}";

            // No stored profile: Log In.
            Launcher.Launch(typeof(MainActivity).Assembly);
            Assert.True(SpinWait.SpinUntil(() => Shown() is LoginPage, 5000));
            DependencyService.Get<IAppSettingsAccess>().SetUserInformation(new SoldeVo.UserProfile { UserName = "user@example.com", Password = "secret" });
            Launcher.Quit();

            // A stored profile: MainPage while it signs in; the cloud hangs up, so Log In.
            Launcher.Launch(typeof(MainActivity).Assembly);
            var signIn = cloud.AcceptTcpClientAsync();
            Assert.True(signIn.Wait(5000));
            Assert.IsType<MainPage>(Shown());
            signIn.Result.Close();
            cloud.Stop();
            Assert.True(SpinWait.SpinUntil(() => Shown() is LoginPage, 5000));
            Launcher.Quit();
        }
    }
}
