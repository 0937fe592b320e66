/*
 * Builds the settings list shown on the page as three groups, My Profile, General and Advanced, in
 * that order. The Profile and General entries are fixed, and Advanced always holds the clear-cache
 * entry. The other advanced entries are added only when a coach is connected over Bluetooth and
 * the current user's role allows them. These checks run once, in the constructor, so a later
 * change in connection or role does not alter the list this instance shows.
 */
using SolreDor;
using MivaZo;
using MivaZo.ComponentViewModels;
using MivaZo.ComponentViewModels.Settings;
using MivaZo.DependencyInterfaces;
using MivaZo.Helpers;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace MivaZo
{
    public class SettingsPageViewModel : CoachCommunicationViewModel
    {
        private GroupedDeviceViewModel<SelectableListItemViewModel> profileSettings;
        private GroupedDeviceViewModel<SelectableListItemViewModel> generalSettings;
        private GroupedDeviceViewModel<SelectableListItemViewModel> advancedOptions;

        public IAppVersion AppVersion { get; private set; }

        public SettingsPageViewModel(INavigationService navigationService, IPageDialogService dialogService)
                    : base(navigationService, dialogService)
        {
            Title = "Settings";
            AppVersion = DependencyService.Get<IAppVersion>();

            profileSettings = new GroupedDeviceViewModel<SelectableListItemViewModel>("My Profile");
            profileSettings.Add(new EditProfileSetting(this));
            profileSettings.Add(new LogOutSetting(this));
            profileSettings.Add(new RemoveProfileSetting(this));

            generalSettings = new GroupedDeviceViewModel<SelectableListItemViewModel>("General");
            generalSettings.Add(new AboutSetting(this));

            advancedOptions = new GroupedDeviceViewModel<SelectableListItemViewModel>("Advanced");

            CommunicationCenter comm = CommunicationCenter.GetInstance();

            if (comm.IsBluetoothConnected)
            {
                // The update entry is shown for service-mode access, the owner, an administrator,
                // or a manufacturer when the coach has no owner.
                if (comm.HasServiceModeAccess() || comm.IsOwner() || comm.IsAdministrator() || (comm.NoCoachOwner && comm.IsManufacturer()))
                {
                    advancedOptions.Add(new UpdateVbusSetting(this));
                }
            }
            
            advancedOptions.Add(new ClearDeviceCacheSetting(this));

            if (comm.IsBluetoothConnected)
            {
                // This reduces to: any administrator, or a manufacturer when the coach is in
                // service mode or has no owner. A manufacturer on an owned coach outside service
                // mode does not get this entry.
                if ((comm.IsInServiceMode && (comm.IsAdministrator() || comm.IsManufacturer())) || (comm.IsAdministrator() || (comm.NoCoachOwner && comm.IsManufacturer())))
                {
                    advancedOptions.Add(new ConfigureCoachSetting(this));
                }
            }

            // Needs a video-capable system as well as a connection. Administrators and
            // manufacturers qualify here only when the coach has no owner.
            if (comm.SystemHasVideo && comm.IsBluetoothConnected)
            {
                if (comm.HasServiceModeAccess() || comm.IsOwner() || (comm.NoCoachOwner && (comm.IsAdministrator() || comm.IsManufacturer())))
                {
                    advancedOptions.Add(new VideoConfigurationSetting(this));
                }
            }

            if (comm.IsBluetoothConnected)
            {
                // Only the owner, or an administrator or manufacturer on a coach with no owner,
                // gets the service-mode entry.
                if (comm.IsOwner() || (comm.NoCoachOwner && (comm.IsAdministrator() || comm.IsManufacturer())))
                {
                    advancedOptions.Add(new ServiceModeSetting(this));
                }
            }

            Settings = new CollectionManager<GroupedDeviceViewModel<SelectableListItemViewModel>>();
            Settings.Add(profileSettings);
            Settings.Add(generalSettings);
            Settings.Add(advancedOptions);
        }

        public CollectionManager<GroupedDeviceViewModel<SelectableListItemViewModel>> Settings { get; set; }
    }
}
