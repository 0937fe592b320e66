/*
 * Supplies the fixed Prism route strings for each page, plus one method that picks the coach
 * configuration route from the connected coach type. That type is read from the shared
 * CommunicationCenter settings each time the method is called. Callers such as UserManagement pass
 * these strings to INavigationService.NavigateAsync. Because every route starts with "/", Prism
 * treats it as absolute and replaces the navigation stack.
 */
using SolreDor;

namespace MivaZo.Logic
{
    /// <summary>
    /// Page routes for Prism; routes that start with /MenuPage show the side menu, and the login
    /// and register routes do not.
    /// </summary>
    public class NavigationLogic
    {
        /// <summary>
        /// NavigateAfterLogin opens this route with an AutoConnect parameter when a device is
        /// cached, and Logout sends the user to LoginPage instead.
        /// </summary>
        public static string PageViewNavigation
        {
            get { return "/MenuPage/NavigatorPage/PageView"; }
        }
        public static string AvailableWifiNetworksNavigation
        {
            get { return "/MenuPage/NavigatorPage/wifi"; }
        }
        public static string PairedDevicesViewNavigation
        {
            get { return "/MenuPage/NavigatorPage/PairedDevicesPage"; }
        }
        public static string EnableLocationNavigation
        {
            get { return "/MenuPage/NavigatorPage/EnableLocationPage"; }
        }
        public static string UsersPageViewNavigation
        {
            get { return "/MenuPage/NavigatorPage/UsersPage"; }
        }
        public static string CoachSoftwareUpdatingViewNavigation
        {
            get { return "/MenuPage/NavigatorPage/CoachSoftwareUpdating"; }
        }
        public static string UserPageNavigation
        {
            get { return "/MenuPage/NavigatorPage/UserPage"; }
        }
        public static string LoginPage
        {
            get { return "/NavigatorPage/LoginPage"; }
        }
        public static string FolderPage
        {
            get { return "/MenuPage/NavigatorPage/FolderPage"; }
        }
        public static string RegisterUserPage
        {
            get { return "/NavigatorPage/RegisterUserPage"; }
        }

        /// <summary>
        /// Same wifi page segment as AvailableWifiNetworksNavigation, but without the MenuPage
        /// prefix, so the page shows no side menu.
        /// </summary>
        public static string AvailableWifiNoMenuNavigation
        {
            get { return "/NavigatorPage/wifi"; }
        }

        /// <summary>
        /// A method rather than a property, so the result follows whichever coach is connected at
        /// the moment it is called.
        /// </summary>
        public static string CoachConfigurationNavigationPage()
        {
            // Coach type 1 gets the Wi-Fi configuration page and every other type gets the page
            // without Wi-Fi.
            var isWifiCoach = CommunicationCenter.GetInstance().SettingsAccessor.ConnectedCoachType == (int)SoldeVo.Enums.Coach.CoachType.Pi;
            // The empty start value never escapes, because one branch always overwrites it.
            var navigate = "";
            if (isWifiCoach)
            {
                navigate = "/MenuPage/NavigatorPage/CoachConfigurationPage";
            }
            else
            {
                navigate = "/MenuPage/NavigatorPage/NoWifiCoachConfigurationPage";
            }

            return navigate;
        }

        public static string CoachNameNavigationPage
        {
            get { return "/MenuPage/NavigatorPage/CoachNamePage"; }
        }
        public static string SettingsNavigationPage
        {
            get { return "/MenuPage/NavigatorPage/SettingsPage"; }
        }

    }
}
