/*
 * Checks that the coach configuration route follows the stored connected coach type alone: type 1
 * leads to CoachConfigurationPage, and types 2 and 3 lead to NoWifiCoachConfigurationPage.
 */
using System;
using System.IO;
using IxsaRia.Droid.SystemAccess;
using IxsaTec.Settings;
using MivaZo.Logic;
using SolreDor;
using Xamarin.Forms;
using Xunit;

namespace IxsaRia.Tests
{
    [Collection("App")]
    public class NavigationLogicTests
    {
        [Theory]
        [InlineData(1, "/MenuPage/NavigatorPage/CoachConfigurationPage")]
        [InlineData(2, "/MenuPage/NavigatorPage/NoWifiCoachConfigurationPage")]
        [InlineData(3, "/MenuPage/NavigatorPage/NoWifiCoachConfigurationPage")]
        public void OnlyAWifiCoachGetsTheWifiConfigurationWizard(int coachType, string expected)
        {
            // Each case points the data directory at a new GUID-named temp folder, so no files
            // from another run are read.
            Environment.SetEnvironmentVariable("ANDROID_DATA_DIR", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Forms.Init(Android.App.Application.Context, null);
            // The coach type reaches the navigation logic only through this registered settings
            // singleton.
            DependencyService.RegisterSingleton<IAppSettingsAccess>(new AppSettingsAccess { ConnectedCoachType = coachType });
            DependencyService.RegisterSingleton<IBluetooth>(new IxsaRia.Droid.Bluetooth.Bluetooth());
            CommunicationCenter.GetInstance().Close();

            Assert.Equal(expected, NavigationLogic.CoachConfigurationNavigationPage());
        }
    }
}
