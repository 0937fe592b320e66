/*
 * Runs the user account flow. It logs in with the stored credentials and caches the resulting
 * profile, chooses the page to open after login, logs out, and calls the account endpoints of the
 * REST API. It also validates registration and profile-edit forms, returning a list of messages in
 * which an empty list means the input passed. GetUserProfileFromServer returns null whenever the
 * credentials manager is null, as it is after Logout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SoldeVo;
using IxsaTec;
using IxsaTec.Settings;
using MivaZo.Helpers;
using Newtonsoft.Json;
using Plugin.Connectivity.Abstractions;
using Prism.Navigation;
using Prism.Services;
using SolreDor;

namespace MivaZo.Logic
{
    public class UserManagement
    {
        public static async Task LoginAndNavigate(IAppSettingsAccess settingsAccessor, INavigationService navigationService)
        {
            // Login runs first, and any exception from it skips navigation. NavigateAfterLogin is
            // async void, so this task completes without waiting for the navigation to finish.
            await Login(settingsAccessor);
            NavigateAfterLogin(settingsAccessor, navigationService);
        }

        public static async Task Login(IAppSettingsAccess settingsAccessor)
        {
            string username = settingsAccessor.GetUserName();
            string password = settingsAccessor.GetUserPassword();
            // After the login call, the user id and names are taken from the credentials manager.
            // The user name and password saved back are the ones just sent, and they replace the
            // whole stored profile.
            await HttpRestService.Instance.Login(username, password);

            AuthorizationManager.UserProperties userInfo = HttpRestService.Instance.CredentialsManager.UserInfo;
            UserProfile tempUser = new UserProfile
            {
                UserId = userInfo.UserId,
                FirstName = userInfo.Firstname,
                LastName = userInfo.Lastname,
                UserName = username,
                Password = password
            };
            settingsAccessor.SetUserInformation(tempUser);
        }

        public static async Task Logout(IAppSettingsAccess settingsAccessor, INavigationService navigationService, bool unpair = false)
        {
            // Stored user data and the credentials manager are dropped before the coach link is
            // closed and the login page shown. The unpair flag is passed straight to Close.
            settingsAccessor.SetUserInformation(null);
            HttpRestService.Instance.CredentialsManager = null;
            CommunicationCenter.GetInstance().Close(unpair);
            await navigationService.NavigateAsync(NavigationLogic.LoginPage);
        }

        public static async Task<UserProfile> GetUserProfileFromServer()
        {
            var credentialsManager = HttpRestService.Instance.CredentialsManager;
            UserProfile userProfile = null;
            try
            {
                // With no credentials manager the method returns null without making a request,
                // and any exception also yields null. The result carries only the names and user
                // name, not the id or password.
                if (credentialsManager != null)
                {
                    await credentialsManager.GetUserInfo();
                    AuthorizationManager.UserProperties info = credentialsManager.UserInfo;
                    userProfile = new UserProfile
                    {
                        FirstName = info.Firstname,
                        LastName = info.Lastname,
                        UserName = info.UserName,
                    };
                }
            }catch (Exception) { }
            return userProfile;
        }

        public static Task<HttpResponseMessage> ForgotPassword(string email)
        {
            string queryString = HttpRestService.ToQueryString(new Dictionary<string, string>
            {
                { "email", email }
            });
            // The email travels in the query string and the body is empty. The task is returned
            // unawaited, so its failures surface in the caller.
            return HttpRestService.Instance.SendDataUnauthorized(GlobalConfig.APIUrl + "Account/ForgotPassword" + queryString, string.Empty);
        }

        public static Task<HttpResponseMessage> EditProfile(UserProfile user)
        {
            string jsonStr = JsonConvert.SerializeObject(user);
            return HttpRestService.Instance.SendDataAuthorized(GlobalConfig.APIUrl + "Account/EditProfile", jsonStr);
        }

        public static async Task<bool> RemoveProfile(string email)
        {
            string queryString = HttpRestService.ToQueryString(new Dictionary<string, string>
            {
                { "email", email }
            });
            var response = await HttpRestService.Instance.SendDataAuthorized(GlobalConfig.APIUrl + "Account/RemoveProfile" + queryString, string.Empty);
            return response.IsSuccessStatusCode;
        }

        public static async void NavigateAfterLogin(IAppSettingsAccess settingsAccessor, INavigationService navigationService)
        {
            // With a cached device, the page view opens with AutoConnect set to true; without one,
            // the paired devices list opens instead.
            if (settingsAccessor.GetCachedDevice() != null)
            {
                var parameters = new NavigationParameters();
                parameters.Add(ParameterKeys.AutoConnect, true);
                await navigationService.NavigateAsync(NavigationLogic.PageViewNavigation, parameters);
            }
            else
            {
                await navigationService.NavigateAsync(NavigationLogic.PairedDevicesViewNavigation);
            }
        }

        public static List<string> ValidateRegistration(UserProfile user, bool acceptedEula)
        {
            List<string> strings = ValidateUser(user);
            // An empty password gives two messages. For example, Password and ConfirmPassword both
            // empty yield "Password required." and the six-character minimum, but no mismatch
            // message, since the two are equal.
            if (string.IsNullOrWhiteSpace(user.Password))
            {
                strings.Add("Password required.");
            }
            strings.AddRange(ValidatePassword(user.Password, user.ConfirmPassword));
            if (!acceptedEula)
            {
                strings.Add("License Agreement must be accepted.");
            }
            return strings;
        }

        public static List<string> ValidateProfileEdit(UserProfile user)
        {
            List<string> strings = ValidateUser(user);
            // Password checks run only when a new password is entered. Password then holds the
            // current one, and NewPassword is checked against ConfirmPassword. A new password made
            // only of spaces still counts as entered, because this test is IsNullOrEmpty.
            if (!string.IsNullOrEmpty(user.NewPassword))
            {
                if (string.IsNullOrWhiteSpace(user.Password))
                {
                    strings.Add("Current password required.");
                }
                strings.AddRange(ValidatePassword(user.NewPassword, user.ConfirmPassword));
            }
            return strings;
        }

        private static List<string> ValidateUser(UserProfile user)
        {
            var strings = new List<string>();
            if (string.IsNullOrWhiteSpace(user.FirstName))
            {
                strings.Add("First name required.");
            }
            if (string.IsNullOrWhiteSpace(user.LastName))
            {
                strings.Add("Last name required.");
            }
            // The whitespace test comes first, so IsValidEmail, whose Regex.IsMatch throws on
            // null, never receives a null user name.
            if (string.IsNullOrWhiteSpace(user.UserName) || !IsValidEmail(user.UserName))
            {
                strings.Add("Valid email address required.");
            }
            return strings;
        }

        private static List<string> ValidatePassword(string password, string confirmPassword)
        {
            var strings = new List<string>();
            // A null password counts as length zero. The comparison below is ordinal string
            // equality, so two nulls match, while null and an empty string do not.
            if ((password ?? string.Empty).Length < 6)
            {
                strings.Add("New password must be a minimum of 6 characters.");
            }
            if (password != confirmPassword)
            {
                strings.Add("New password and password confirmation do not match.");
            }
            return strings;
        }

        public static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email,
                @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
                RegexOptions.IgnoreCase);
        }
    }
}
