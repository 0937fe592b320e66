/*
 * Offers a settings entry that, once the user confirms, asks the logic layer to remove the stored
 * user's profile and then logs out, or shows a failure dialog. It relies on the parent view model
 * for dialogs, the stored username, the loading overlay and navigation.
 */
using System;

namespace MivaZo.ComponentViewModels.Settings
{
    /// <summary>
    /// Represents the request to remove a user's profile.
    /// </summary>
    public class RemoveProfileSetting : SelectableListItemViewModel
    {
        public RemoveProfileSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Remove Profile";
            }
        }

        /// <summary>
        /// Removes the current user's profile.
        /// </summary>
        public override async void Selected()
        {
            string message = "This will completely remove your profile and you will need to create a new one to use the application." +
                "  Are you sure you want to remove your profile?";

            // Confirm removeal of the user's profile.
            if(await Parent.ShowConfirmationDialog("Remove Profile?", message, "Yes", "No"))
            {
                string username = Parent.SettingsAccessor.GetUserName();

                // The overlay covers only the removal call, so it is hidden before either the
                // logout or the failure dialog runs.
                Parent.DeviceController.ShowLoadingOverlay();
                bool profileRemoved = await Logic.UserManagement.RemoveProfile(username);
                Parent.DeviceController.HideLoadingOverlay();

                if(profileRemoved)
                {
                    // Logout runs only after a successful removal; a false result leaves the user
                    // signed in and shows the retry message instead.
                    await Logic.UserManagement.Logout(Parent.SettingsAccessor, Parent.NavigationService, false);
                }
                else
                {
                    await Parent.ShowMessageDialog("Your profile couldn't be removed at this time.  Please try again later.", "Unable to Remove Profile", "OK");
                }
            }
        }
    }
}
