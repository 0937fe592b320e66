/*
 * Keeps locally cached data in step with changes: it merges edited name fields into the stored
 * user profile and empties the static widget caches of PageViewViewModel.
 */
using SoldeVo;
using IxsaTec.Settings;

namespace MivaZo.Logic
{
    public class MobileCacheLogic
    {
        public static void UpdateCachedUserInfo(UserProfile userProfile, IAppSettingsAccess settingsAccessor)
        {
            // Only the three name fields are replaced and other stored fields carry over. A stored
            // profile must exist, because it is used without a null check.
            UserProfile previousUser = settingsAccessor.GetUserInformation();
            previousUser.FirstName = userProfile.FirstName;
            previousUser.LastName = userProfile.LastName;
            previousUser.UserName = userProfile.UserName;
            settingsAccessor.SetUserInformation(previousUser);
        }

        public static void ClearWidgetCache()
        {
            PageViewViewModel.IsCacheUpdate = true;
            // The hold switches of the dropped widgets stop their heartbeats.
            PageViewViewModel.CleanUpHeartBeat();
            PageViewViewModel.CachedWidgets.Clear();
            PageViewViewModel.CachedWidgetGroups.Clear();
        }
    }
}
