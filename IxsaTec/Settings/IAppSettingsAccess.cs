/*
 * Contract for the app's stored state: current UI and system ids, cached page strings and timer
 * values, Bluetooth pins, details of the connected coach, user profile and credentials, and saved
 * coach names. It also declares events for changes to coach role, coach name and user permissions.
 * MobileSettings resolves one implementation for the whole app, and callers reach it through that
 * shared field. MobileId and IsCoachOwner are read-only here; all the other properties can be set.
 */
using System;
using System.Collections.Generic;
using SoldeVo;
using IxsaTec.Settings.EventArguments;

namespace IxsaTec.Settings
{
    public interface IAppSettingsAccess
    {
        int CurrentUIId { get; set; }
        int CurrentSystemId { get; set; }
        bool CurrentSystemHasVideo { get; set; }
        string CurrentUIName { get; set; }
        int BootPageId { get; set; }
        /// <summary>
        /// These share their names with GlobalConfig constants, but here they are settable per
        /// implementation.
        /// </summary>
        int IdSetupPageId { get; set; }
        int FeatureCodePageId { get; set; }

        string MobileId { get; }

        /// <summary>
        /// Pages are cached and fetched by integer id as strings; GetPages returns them as Page
        /// objects instead.
        /// </summary>
        string GetPage(int id);
        List<Page> GetPages();
        void CachePage(int id, string page);
        void ClearPageCache();

        void CacheTimers(List<int> timers);
        int GetTimer(int id);

        void CacheLockoutTimers(List<int> lockoutTimers);
        int GetLockoutTimer(int id);

        /// <summary>
        /// The pin is stored and looked up by a device address string.
        /// </summary>
        void CacheBluetoothPin(string pin, string address);
        string GetBluetoothPin(string address);

        string GetCachedDevice();
        void SetCachedDevice(string device);

        string ConnectedCoachId { get; set; }
        int ConnectedCoachType { get; set; }
        string ConnectedGroupId { get; set; }
        string ConnectedCoachName { get; set; }
        SoldeVo.Enums.CoachConfigState ConnectedCoachState { get; set; }
        string ConnectedCoachBuild { get; set; }
        string ConnectedCoachApi { get; set; }
        int ConnectedCoachMajorMPVBinary { get; set; }
        int ConnectedCoachMinorMPVBinary { get; set; }

        event EventHandler<EventArgs> OnCoachRoleChange;
        event EventHandler<EventArgs> OnCoachNameChange;
        event EventHandler<UserPermissionsChangedArgs> OnUserPermissionChange;
        int ConnectedCoachRole { get; set; }

        bool IsCoachOwner { get; }
        bool HasVideoAccess { get; set; }

        UserProfile GetUserInformation();
        void SetUserInformation(UserProfile userInfo);

        void SetUserPassword(string password);
        string GetUserPassword();

        string GetUserName();
        string GetMyUserId();

        void SetHomePage(int homePage);
        int GetHomePage();

        void SetSystemPasscode(int passcode);
        int GetSystemPasscode();

        /// <summary>
        /// All three take the same coachBluetoothId key; GetCoaches returns a dictionary from
        /// string to string.
        /// </summary>
        void SaveCoachName(string coachBluetoothId, string coachName);
        string GetCoachName(string coachBluetoothId);
        void ClearCoachName(string coachBluetoothId);

        Dictionary<string, string> GetCoaches();
    }
}
