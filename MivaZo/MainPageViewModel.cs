using System;
using MivaZo.Logic;
using Prism.Navigation;
using Prism.Services;

namespace MivaZo
{
    /// <summary>
    /// The first page: signs in again with the stored profile and goes on, else opens the login page.
    /// </summary>
    public class MainPageViewModel : BaseViewModel
    {
        public MainPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // The widget cache is kept in memory only: the stored pages fill it before the cached
            // coach's page is built.
            foreach (SoldeVo.Page page in SettingsAccessor.GetPages())
            {
                PageViewViewModel.CacheWidgets(page);
            }

            if (SettingsAccessor.GetUserInformation() != null)
            {
                try
                {
                    // Goes on to PageView with the cached coach, else to PairedDevicesPage.
                    await UserManagement.LoginAndNavigate(SettingsAccessor, NavigationService);
                    return;
                }
                catch (Exception)
                {
                    // Wrong stored credentials or no connection: the user signs in on the login page.
                }
            }

            await NavigationService.NavigateAsync(NavigationLogic.LoginPage);
        }
    }
}
