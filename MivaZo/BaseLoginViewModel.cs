using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;

using Xamarin.Forms;
using IxsaTec.Settings;
using IxsaTec;
using MivaZo.Helpers;
using MivaZo.ViewModelInterfaces;
using MivaZo.DependencyInterfaces;
using SoldeVo;
using SolreDor;
using Acr.UserDialogs;
using DrataTra;

namespace MivaZo
{
    /// <summary>
    /// Base interface for page view models in the login/account management section of the app.
    /// </summary>
    public class BaseLoginViewModel : BindableBase
    {
        /// <summary>
        /// Provides ability to navigate the app using Prism navigation.
        /// </summary>
        public INavigationService NavigationService { get; protected set; }

        /// <summary>
        /// Provides access to user entered email identifier.  Usually an email address.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Provides access to user entered password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Allows us to call methods to read and write to device storage.
        /// </summary>
        public IAppSettingsAccess SettingsAccessor { get; protected set; }

        /// <summary>
        /// Used to dispaly dialogs to the user.
        /// </summary>
        public IDeviceController DeviceController { get; protected set; }

        /// <summary>
        /// Login view models do not derive from BaseViewModel. They resolve their own services and
        /// raise their own property changes.
        /// </summary>
        private string messageLabel;
        public string MessageLabel
		{
            get { return messageLabel; }
            set
			{
                // Assigning the same text raises no notification.
                if (messageLabel != value)
				{
                    messageLabel = value;

                    OnPropertyChanged(nameof(MessageLabel));
				}
			}
		}

        /// <summary>
        /// Resolves the settings and device services and keeps the navigation service.
        /// </summary>
        /// <param name="navigationService"></param>
        public BaseLoginViewModel(INavigationService navigationService)
        {
            // The platform services come from the Xamarin.Forms DependencyService, not from the
            // navigation container.
            SettingsAccessor = DependencyService.Get<IAppSettingsAccess>();
            DeviceController = DependencyService.Get<IDeviceController>();

            NavigationService = navigationService;
        }
    }
}
