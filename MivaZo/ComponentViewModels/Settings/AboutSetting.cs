/*
 * Settings list entry that shows a "Build Information" dialog with the system name, the mobile
 * build and the coach build. The constructor fills these from local settings. When no system name
 * is cached, it starts a server lookup at once without awaiting it, and Selected awaits that same
 * task later. Empty coach values become "???" in the constructor, while the system name is only
 * resolved on selection.
 */
using System;
using SoldeVo;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using IxsaTec.Settings;
using MivaZo;
using MivaZo.DependencyInterfaces;
using System.Threading.Tasks;
using Xamarin.Forms;
using Logging;

namespace MivaZo.ComponentViewModels.Settings {
	public class AboutSetting : SelectableListItemViewModel {
		private string mobileVersion = "";
		private string mobileApi = "";
		private string systemName = "";
		private string coachVersion = "";
		private string coachApi = "";
		/// <summary>
		/// Started in the constructor only when no system name is cached; otherwise it stays null.
		/// </summary>
		private Task<SystemInfo> systemInfoRequest = null;

		private readonly string UNKNOWN_VALUE_STRING = "???";

		public AboutSetting(BaseViewModel parentView) {
			Parent = parentView;

			// set initial values from local cache
			IAppVersion appVersionBuilder = (parentView as SettingsPageViewModel)?.AppVersion;
			if (appVersionBuilder != null) {
				mobileVersion = appVersionBuilder.GetAppVersion();
			}

			mobileApi = shortApiString(GlobalConfig.WebRoot);

			coachVersion = parentView.SettingsAccessor.ConnectedCoachBuild;
			systemName = parentView.SettingsAccessor.CurrentUIName;
			coachApi = shortApiString(parentView.SettingsAccessor.ConnectedCoachApi);
			if (string.IsNullOrEmpty(systemName)) {
				systemInfoRequest = RequestSystemInfo(parentView.SettingsAccessor.CurrentSystemId);
			}

			if (string.IsNullOrEmpty(coachVersion)) {
				coachVersion = UNKNOWN_VALUE_STRING;
			}

			if (string.IsNullOrEmpty(coachApi)) {
				coachApi = UNKNOWN_VALUE_STRING;
			}
		}

		public override string Name {
			get {
				return "About";
			}
		}

		public async override void Selected() {
			// Awaited only while no name is known; a null result, or one with Id 0 or below, sets
			// "???", so later selections no longer await.
			if (string.IsNullOrEmpty(systemName) && systemInfoRequest != null) {
				var systemInfo = await systemInfoRequest;
				if (systemInfo != null && systemInfo.Id > 0) {
					systemName = systemInfo.DisplayName;

					// Written back to settings so the next construction finds the name and skips
					// the lookup.
					Parent.SettingsAccessor.CurrentUIName = systemInfo.DisplayName;
				} else {
					systemName = UNKNOWN_VALUE_STRING;
				}
			}

			string message = $"System: {systemName}";
			message += Environment.NewLine + $"Mobile Build: {mobileVersion}";
			message += Environment.NewLine + $"Coach Build: {coachVersion}";

			await Parent.ShowMessageDialog(message, "Build Information", "OK");
		}

		string shortApiString(string apiUrl) {
			if (string.IsNullOrEmpty(apiUrl)) {
				return string.Empty;
			}

			string shortString = apiUrl;

			int subdomain = apiUrl.IndexOf("https://", StringComparison.CurrentCultureIgnoreCase);
			if (subdomain != -1) {
				subdomain += 8;
			}
			int period = apiUrl.IndexOf(".", StringComparison.CurrentCultureIgnoreCase);

			if (subdomain != -1 && period != -1 && period > subdomain) {
				shortString = apiUrl.Substring(subdomain, period - subdomain);
			}

			return shortString;
		}

		async Task<SystemInfo> RequestSystemInfo(int systemId) {
			string uri = $"{GlobalConfig.APIUrl}System/GetSystemInfo/{systemId}";

			SystemInfo systemInfo;
			try
			{
				systemInfo = IxlaRo.MessageSerializer.DeserializeObject<SystemInfo>(await HttpRestService.Instance.GetDataByte(uri), false);
			}
			catch (Exception)
			{
				systemInfo = new SystemInfo {Id = -1};
			}

			return systemInfo;
		}
	}
}
