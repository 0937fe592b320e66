/*
 * Settings entry that refreshes the cached user profile from the server behind a loading overlay
 * and then opens EditProfilePage.
 */
using System;
using SoldeVo;
using MivaZo;
using MivaZo.Logic;

namespace MivaZo.ComponentViewModels.Settings
{
    public class EditProfileSetting : SelectableListItemViewModel
    {
        public EditProfileSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Edit Profile";
            }
        }

        public async override void Selected()
        {
            Parent.DeviceController.ShowLoadingOverlay(false);
            UserProfile userProfile = await UserManagement.GetUserProfileFromServer();
            // A null profile from the server leaves the cached user info as it was; navigation to
            // the edit page happens either way.
            if (userProfile != null)
            {
                MobileCacheLogic.UpdateCachedUserInfo(userProfile, Parent.SettingsAccessor);
            }
            Parent.DeviceController.HideLoadingOverlay();

            await Parent.NavigationService.NavigateAsync("EditProfilePage");
        }
    }
}
