using SolreDor;
using MivaZo.Helpers;
using MivaZo.Logic;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace MivaZo
{
    /// <summary>
    /// Asks for location to be turned on, then returns to the page that sent the user here
    /// (FromViewModel), whose arrival retries the scan or software install.
    /// </summary>
    public class EnableLocationViewModel : BaseViewModel
    {
        private object fromViewModel;
        private bool returning;

        public EnableLocationViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            WarningMessage = "Location is turned off.  It must be on to search for coaches over Bluetooth and to install coach software.";
            EnableLocationCommand = new DelegateCommand(EnableLocation);
        }

        public string WarningMessage { get; private set; }

        public DelegateCommand EnableLocationCommand { get; private set; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            if (parameters != null && parameters.ContainsKey(ParameterKeys.FromViewModel))
            {
                fromViewModel = parameters[ParameterKeys.FromViewModel];
            }
        }

        /// <summary>
        /// Also runs when the app comes back from the system's location setting.
        /// </summary>
        public override void HandleOnAppearing()
        {
            base.HandleOnAppearing();
            ReturnIfLocationEnabled();
        }

        private void EnableLocation()
        {
            // Opens nothing when location is already on, so check straight away too.
            CommunicationCenter.GetInstance().BluetoothServer.OpenSystemLocationSetting();
            ReturnIfLocationEnabled();
        }

        private async void ReturnIfLocationEnabled()
        {
            if (returning || !CommunicationCenter.GetInstance().BluetoothServer.IsLocationEnabled())
            {
                return;
            }
            returning = true;

            // The sender was left by an absolute route, so it is opened again by its own route.
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add(ParameterKeys.FromViewModel, fromViewModel);
            string route;
            if (fromViewModel is BaseConfigurationViewModel configuration)
            {
                // The wizard resumes at the step it left.
                parameters.Add(ParameterKeys.ConfigurationStep, configuration.ConfigStep);
                route = NavigationLogic.CoachConfigurationNavigationPage();
            }
            else if (fromViewModel is PairedDevicesPageViewModel)
            {
                route = NavigationLogic.PairedDevicesViewNavigation;
            }
            else
            {
                // Any other coach page: PageView reconnects, and the coach's details restart the install.
                route = NavigationLogic.PageViewNavigation;
            }
            await NavigationService.NavigateAsync(route, parameters);
        }
    }
}
