using IxsaTec.Settings;
using MivaZo.Logic;
using SolreDor;
using Xamarin.Forms;
using Xunit;

namespace IxsaRia.Tests
{
    [Collection("CommunicationCenter")]
    public class NavigationLogicTests
    {
        [Theory]
        [InlineData(1, "/MenuPage/NavigatorPage/CoachConfigurationPage")]
        [InlineData(2, "/MenuPage/NavigatorPage/NoWifiCoachConfigurationPage")]
        [InlineData(3, "/MenuPage/NavigatorPage/NoWifiCoachConfigurationPage")]
        public void OnlyAWifiCoachGetsTheWifiConfigurationWizard(int coachType, string expected)
        {
            Device.PlatformServices = PlatformDouble.Create<Xamarin.Forms.Internals.IPlatformServices>(out var platform);
            platform.Values["GetAssemblies"] = new System.Reflection.Assembly[0];
            DependencyService.RegisterSingleton(PlatformDouble.Create<IAppSettingsAccess>(out var settings));
            DependencyService.RegisterSingleton(PlatformDouble.Create<IBluetooth>(out _));
            CommunicationCenter.GetInstance().Close();
            settings.Values["ConnectedCoachType"] = coachType;

            Assert.Equal(expected, NavigationLogic.CoachConfigurationNavigationPage());
        }
    }
}
