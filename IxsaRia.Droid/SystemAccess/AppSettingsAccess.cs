/*
 * Persists app settings in Android's default shared preferences. These cover coach connection
 * details, UI and system ids, cached pages, timer lists, Bluetooth pins, coach names and a
 * JSON-serialized user profile. Most properties map to one key each. Coach role, video access,
 * password, user name and user id live inside the profile JSON and are found by deserializing it
 * on each read. Every write goes through one shared editor and calls Apply, which updates the
 * in-memory values at once and saves to disk in the background. Role, name and permission events
 * let listeners react to changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Preferences;
using SoldeVo;
using SoldeVo.Enums;
using IxlaRo;
using IxsaTec.Settings;
using IxsaTec.Settings.EventArguments;
using MivaZo.ComponentViewModels.Widgets;
using MivaZo.Helpers;
using Newtonsoft.Json;

namespace IxsaRia.Droid.SystemAccess
{
	public class AppSettingsAccess : IAppSettingsAccess
	{
		public event EventHandler<EventArgs> OnCoachRoleChange;
		public event EventHandler<EventArgs> OnCoachNameChange;
		public event EventHandler<UserPermissionsChangedArgs> OnUserPermissionChange;

		public string MobileId
		{
			get
			{
				string mobileId = preferences.GetString(AppSettingsKeys.MobileIdKey, string.Empty);
				// Created on first read: a missing or empty id gets a new GUID, which is saved so
				// later reads return the same value.
				if (string.IsNullOrEmpty(mobileId))
				{
					mobileId = Guid.NewGuid().ToString();
					editor.PutString(AppSettingsKeys.MobileIdKey, mobileId);
					editor.Apply();
				}				
				return mobileId;
			}
		}

		public string ConnectedCoachId
		{
			get
			{
				return preferences.GetString(AppSettingsKeys.CoachIdKey, null);
			}
			set
			{
				editor.PutString(AppSettingsKeys.CoachIdKey, value);
				editor.Apply();
			}
		}

		public string ConnectedGroupId
		{
			get
			{
				return preferences.GetString(AppSettingsKeys.GroupIdKey, null);
			}
			set
			{
				editor.PutString(AppSettingsKeys.GroupIdKey, value);
				editor.Apply();
			}
		}

		public string ConnectedCoachName
		{
			get
			{
				return preferences.GetString(AppSettingsKeys.CoachNameKey, null);
			}
			set
			{
				editor.PutString(AppSettingsKeys.CoachNameKey, value);
				editor.Apply();
				RaiseOnCoachNameChange();
			}
		}

		public CoachConfigState ConnectedCoachState
		{
			get
			{
				// A missing value reads as 0 cast to the enum.
				var state = preferences.GetInt(AppSettingsKeys.CoachStateKey, 0);
				return (CoachConfigState)state;
			}
			set
			{
				editor.PutInt(AppSettingsKeys.CoachStateKey, (int)value);
				editor.Apply();
				RaiseOnCoachNameChange();
			}
		}

		public int ConnectedCoachMajorMPVBinary
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.CoachMajorMPVBinaryKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.CoachMajorMPVBinaryKey, value);
				editor.Apply();
			}
		}

		public int ConnectedCoachMinorMPVBinary
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.CoachMinorMPVBinaryKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.CoachMinorMPVBinaryKey, value);
				editor.Apply();
			}
		}

		public string ConnectedCoachBuild
		{
			get
			{
				return preferences.GetString(AppSettingsKeys.CoachBuildKey, string.Empty);
			}
			set
			{
				editor.PutString(AppSettingsKeys.CoachBuildKey, value);
				editor.Apply();
			}
		}

		public string ConnectedCoachApi
		{
			get
			{
				return preferences.GetString(AppSettingsKeys.CoachApiKey, string.Empty);
			}
			set
			{
				editor.PutString(AppSettingsKeys.CoachApiKey, value);
				editor.Apply();
			}
		}

		public int CurrentUIId
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.UIIDKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.UIIDKey, value);
				editor.Apply();
			}
		}
		public int CurrentSystemId
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.SystemIDKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.SystemIDKey, value);
				editor.Apply();
			}
		}
		public bool CurrentSystemHasVideo
		{
			get
			{
				return preferences.GetBoolean(AppSettingsKeys.SystemVideoKey, false);
			}
			set
			{
				editor.PutBoolean(AppSettingsKeys.SystemVideoKey, value);
				editor.Apply();
			}
		}


		public string CurrentUIName
		{
			get
			{
				return preferences.GetString(AppSettingsKeys.UINameKey, string.Empty);
			}
			set
			{
				editor.PutString(AppSettingsKeys.UINameKey, value);
				editor.Apply();
			}
		}

		public int BootPageId
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.BootPageKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.BootPageKey, value);
				editor.Apply();
			}
		}

		public int IdSetupPageId
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.IdSetupPageKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.IdSetupPageKey, value);
				editor.Apply();
			}
		}

		public int ConnectedCoachType
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.CoachTypeKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.CoachTypeKey, value);
				editor.Apply();
			}
		}

		public int FeatureCodePageId
		{
			get
			{
				return preferences.GetInt(AppSettingsKeys.FeatureCodePageKey, 0);
			}
			set
			{
				editor.PutInt(AppSettingsKeys.FeatureCodePageKey, value);
				editor.Apply();
			}
		}

		public int ConnectedCoachRole
		{
			get
			{
				// The role has no key of its own; it is a field of the stored user profile, so
				// without a profile this returns 0.
				var userInfo = GetUserInformation();
				var currentValue = 0;
				if (userInfo != null)
				{
					currentValue = userInfo.CoachRole;
				}

				return currentValue;
			}
			set
			{
				var userInfo = GetUserInformation();
				// Without a stored profile the new role is not saved anywhere.
				if (userInfo != null)
				{
					var oldValue = userInfo.CoachRole;
					userInfo.CoachRole = value;
					SetUserInformation(userInfo);

					// Listeners hear only real changes, though setting the same role still
					// rewrites the profile.
					if (oldValue != value)
					{
						RaiseOnCoachRoleChange();
					}
				}
			}
		}

		public bool HasVideoAccess
		{
			get
			{
				var userInfo = GetUserInformation();
				// No stored profile counts as no access.
				return userInfo?.PermissionVideoAccess == true;
			}
			set
			{
				var userInfo = GetUserInformation();
				var oldValue = userInfo?.PermissionVideoAccess == true;
				// The profile is saved and the event raised only when a profile exists and the
				// value actually changes.
				if (userInfo != null && oldValue != value)
				{
					userInfo.PermissionVideoAccess = value;
					SetUserInformation(userInfo);
					RaiseOnUserPermissionChange();
				}
			}
		}

		public string GetPage(int id)
		{
			// The home page id is replaced by the stored home page, or -1 if none was set, before
			// the key is built. For example, with home page 5 saved, GetPage(Page.HomePageId)
			// reads the key for page 5.
			var value = id == Page.HomePageId ? GetHomePage() : id;
			return preferences.GetString(AppSettingsKeys.PageKeyPrefix + value.ToString(), null);
		}

		public List<Page> GetPages()
		{
			List<Page> pages = new List<Page>();
			foreach (var prop in preferences.All)
			{
				// Matching is by substring, so any key containing the page prefix is treated as
				// page JSON and deserialized with the page converter.
				if (prop.Key.Contains(AppSettingsKeys.PageKeyPrefix))
				{
					string pageJson = preferences.GetString(prop.Key, null);
					pages.Add(JsonConvert.DeserializeObject<Page>(pageJson, new PageJsonConverter()));
				}
			}
			return pages;
		}

		public void CachePage(int id, string page)
		{
			editor.PutString(AppSettingsKeys.PageKeyPrefix + id.ToString(), page);
			editor.Apply();
		}

		public void ClearPageCache()
		{
			ClearByKey(AppSettingsKeys.PageKeyPrefix);
		}

		public void CacheTimers(List<int> timers)
		{
			// Old entries are removed first so that a shorter list leaves no stale indexes. For
			// example, caching [30, 60] after [10, 20, 40] leaves only indexes 0 and 1. A null
			// list just clears them.
			ClearByKey(AppSettingsKeys.TimeoutTimerPrefix);
			if (timers != null)
			{
				for (int i = 0; i < timers.Count; i++)
				{
					editor.PutInt(AppSettingsKeys.TimeoutTimerPrefix + i.ToString(), timers.ElementAt(i));
				}
				editor.Apply();
			}
		}

		public int GetTimer(int id)
		{
			var timer = preferences.GetInt(AppSettingsKeys.TimeoutTimerPrefix + id.ToString(), FunctionalWidgetViewModel.DefaultTimerDuration);
			// Both a missing entry and a stored value of zero or less give the default duration.
			return (timer > 0) ? timer : FunctionalWidgetViewModel.DefaultTimerDuration;
		}

		public void CacheLockoutTimers(List<int> timers)
		{
			ClearByKey(AppSettingsKeys.LockoutTimerPrefix);
			if (timers != null)
			{
				for (int i = 0; i < timers.Count; i++)
				{
					editor.PutInt(AppSettingsKeys.LockoutTimerPrefix + i.ToString(), timers.ElementAt(i));
				}
				editor.Apply();
			}
		}

		public int GetLockoutTimer(int id)
		{
			// A missing entry gives the default duration; any stored value is returned as it is.
			return preferences.GetInt(AppSettingsKeys.LockoutTimerPrefix + id.ToString(), FunctionalWidgetViewModel.DefaultTimerDuration);
		}

		public void CacheBluetoothPin(string pin, string address)
		{
			// Pins are keyed per device address.
			editor.PutString(AppSettingsKeys.BluetoothPinPrefix + address, pin);
			editor.Apply();
		}

		public string GetBluetoothPin(string address)
		{
			return preferences.GetString(AppSettingsKeys.BluetoothPinPrefix + address, null);
		}

		public string GetCachedDevice()
		{
			// The cached device is stored under the bare device prefix, the same prefix that coach
			// names use with an address appended.
			return preferences.GetString(AppSettingsKeys.BluetoothDevicePrefix, null);
		}

		public void SetCachedDevice(string device)
		{
			editor.PutString(AppSettingsKeys.BluetoothDevicePrefix, device);
			editor.Apply();
		}

		public bool IsCoachOwner
		{
			get
			{
				return (ConnectedCoachRole == (int)DrataTra.CoachEnums.CoachRoles.Owner);
			}
		}

		public UserProfile GetUserInformation()
		{
			var json = preferences.GetString(AppSettingsKeys.UserInfoKey, null);
			if (json != null)
			{
				var settings = new JsonSerializerSettings();
				// Ignoring unknown members lets JSON with extra fields still load.
				settings.MissingMemberHandling = MissingMemberHandling.Ignore;
				return JsonConvert.DeserializeObject<UserProfile>(json, settings);
			}

			return null;
		}

		public void SetUserInformation(UserProfile userInfo)
		{
			string json = null;
			if (userInfo != null)
			{
				json = JsonConvert.SerializeObject(userInfo);
			}

			// A null profile writes a null string, which Android's editor treats as removing the
			// key, so GetUserInformation then returns null.
			editor.PutString(AppSettingsKeys.UserInfoKey, json);
			editor.Apply();
		}

		public string GetUserPassword()
		{
			return GetUserInformation()?.Password;
		}

		public void SetUserPassword(string password)
		{
			var userInfo = GetUserInformation();
			// Without a stored profile the password is not saved anywhere.
			if (userInfo != null)
			{
				userInfo.Password = password;
				SetUserInformation(userInfo);
			}
		}

		public string GetUserName()
		{
			return GetUserInformation()?.UserName;
		}

		public string GetMyUserId()
		{
			return GetUserInformation()?.UserId;
		}

		private void RaiseOnCoachRoleChange()
		{
			OnCoachRoleChange?.Invoke(this, EventArgs.Empty);
		}

		private void RaiseOnCoachNameChange()
		{
			OnCoachNameChange?.Invoke(this, EventArgs.Empty);
		}
		
		private void RaiseOnUserPermissionChange()
		{
			if (OnUserPermissionChange != null)
			{
				// The args carry the value read back from the profile that was just saved.
				var userPermissionChangedArgs = new UserPermissionsChangedArgs { HasVideoAccess = HasVideoAccess };
				OnUserPermissionChange(this, userPermissionChangedArgs);
			}
		}

		#region Private Methods
		private void ClearByKey(string key)
		{
			foreach (var pair in preferences.All)
			{
				// Every key that contains the given text anywhere is removed, not only keys that
				// start with it.
				if (pair.Key.Contains(key))
				{
					editor.Remove(pair.Key);
					editor.Apply();
				}
			}
		}
		#endregion

		#region Settings
		public void SetHomePage(int homePage)
		{
			editor.PutInt(AppSettingsKeys.HomePageKey, homePage);
			editor.Apply();
		}

		public int GetHomePage()
		{
			// -1 marks that no home page has been set.
			return preferences.GetInt(AppSettingsKeys.HomePageKey, -1);
		}

		public void SetSystemPasscode(int passcode)
		{
			editor.PutInt(AppSettingsKeys.PasscodeKey, passcode);
			editor.Apply();
		}

		public int GetSystemPasscode()
		{
			// -1 marks that no passcode has been stored.
			return preferences.GetInt(AppSettingsKeys.PasscodeKey, -1);
		}
		#endregion

		#region Coaches
		public void SaveCoachName(string coachBluetoothId, string coachName)
		{
			// Empty or null ids are skipped; with no id the key would be the bare prefix, which
			// SetCachedDevice uses.
			if (!string.IsNullOrEmpty(coachBluetoothId))
			{
				editor.PutString(AppSettingsKeys.BluetoothDevicePrefix + coachBluetoothId, coachName);
				editor.Apply();
			}
		}

		public string GetCoachName(string coachBluetoothId)
		{
			return preferences.GetString(AppSettingsKeys.BluetoothDevicePrefix + coachBluetoothId, string.Empty);
		}

		public void ClearCoachName(string coachBluetoothId)
		{
			// Substring matching also removes entries whose address begins with this id.
			ClearByKey($"{AppSettingsKeys.BluetoothDevicePrefix}{coachBluetoothId}");
		}

		public Dictionary<string, string> GetCoaches()
		{
			var coaches = new Dictionary<string, string>();

			foreach (var pair in preferences.All)
			{
				if (pair.Key.Contains(AppSettingsKeys.BluetoothDevicePrefix))
				{
					// The address is whatever follows the prefix; for example, the prefix followed
					// by "AB" yields "AB". The cached-device entry, stored under the bare prefix,
					// yields an empty address and is skipped.
					var bluetoothAddress = pair.Key.Remove(0, AppSettingsKeys.BluetoothDevicePrefix.Length);
					if (!string.IsNullOrEmpty(bluetoothAddress))
					{
						coaches.Add(bluetoothAddress, pair.Value.ToString());
					}
				}
			}

			return coaches;
		}
		#endregion

		/// <summary>
		/// Both fields come from the same default preferences, and the editor is shared by every
		/// setter in this class.
		/// </summary>
		private ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
		private ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(Application.Context).Edit();
	}
}
