using MivaZo.Logic;
using System;

namespace MivaZo.ComponentViewModels
{
    /// <summary>
    /// A MenuAction SelectableListItemViewModel used to Log out of the application.
    /// </summary>
    public class LogOutSetting : SelectableListItemViewModel
    {
        #region Fields
        /// <summary>
        /// Title and confirm button both read "Sign Out".
        /// </summary>
        private static string logoutWarningTitle = "Sign Out";
        private static string logoutConfirmation = "Sign Out";
        private static string logoutMessage = "Are you sure you want to sign out?";
        private static string logoutCancel = "Cancel";
        #endregion

        #region Constructor

        public LogOutSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }
        #endregion


        #region Properties

        public override string Name
        {
            get
            {
                return "Sign Out";
            }
        }

        public override void Selected()
        {
            Logout();
        }
        #endregion


        /// <summary>
        /// An async method to handle the selection of the Log Out menu option.
        /// </summary>
        private async void Logout()
        {
            // The user is signed out only after confirming the dialog.
            if(await Parent.ShowConfirmationDialog(logoutWarningTitle, logoutMessage, logoutConfirmation, logoutCancel))
            {
                await UserManagement.Logout(Parent.SettingsAccessor, Parent.NavigationService, false);
            }
        }
    }
}
