using System.Windows.Input;
using MivaZo.ComponentViewModels;
using MivaZo.Helpers;
using MivaZo.Logic;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace MivaZo
{
    /// <summary>
    /// The side menu: the menu routes that no other page reaches.
    /// </summary>
    public class MenuPageViewModel : BaseViewModel
    {
        public MenuPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            GroupedDeviceViewModel<MenuItemViewModel> coach = new GroupedDeviceViewModel<MenuItemViewModel>("Coach");
            coach.Add(NewItem("Coach Pages", NavigationLogic.PageViewNavigation));
            coach.Add(NewItem("Connect to System", NavigationLogic.PairedDevicesViewNavigation));
            coach.Add(NewItem("Users", NavigationLogic.UsersPageViewNavigation));

            GroupedDeviceViewModel<MenuItemViewModel> app = new GroupedDeviceViewModel<MenuItemViewModel>("App");
            app.Add(NewItem("Settings", NavigationLogic.SettingsNavigationPage));

            MenuItems = new CollectionManager<GroupedDeviceViewModel<MenuItemViewModel>>();
            MenuItems.Add(coach);
            MenuItems.Add(app);
        }

        public CollectionManager<GroupedDeviceViewModel<MenuItemViewModel>> MenuItems { get; set; }

        private MenuItemViewModel NewItem(string title, string route)
        {
            // The routes are absolute: they replace the menu page as well, so the menu shows closed.
            return new MenuItemViewModel
            {
                Title = title,
                NavigationCommand = new DelegateCommand(async () => await NavigationService.NavigateAsync(route))
            };
        }
    }

    /// <summary>
    /// One entry of the side menu. No icon files exist, so IconSource stays empty.
    /// </summary>
    public class MenuItemViewModel
    {
        public string Title { get; set; }

        public ImageSource IconSource { get; set; }

        public ICommand NavigationCommand { get; set; }
    }
}
