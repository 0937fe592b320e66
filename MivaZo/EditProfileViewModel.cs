/*
 * Fills the form from the stored profile on navigation, and on save trims every field, validates
 * it locally and sends it to the server. After a successful save it updates the cached profile and
 * the stored password, then goes back. On any failure it stays on the page with one message in
 * MessageLabel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using SoldeVo;
using IxsaTec;
using MivaZo.Logic;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace MivaZo
{
    /// <summary>
    /// Edits the signed-in user's names, email and password. Its page forwards no appearing
    /// events, so the form is filled on navigation.
    /// </summary>
    public class EditProfileViewModel : BaseViewModel
    {
        private string firstName;
        private string lastName;
        private string email;
        private string currentPassword;
        private string newPassword;
        private string confirmPassword;
        private string messageLabel;

        public EditProfileViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            SaveCommand = new DelegateCommand(Save);
        }

        public DelegateCommand SaveCommand { get; private set; }

        public string FirstName { get => firstName; set => SetProperty(ref firstName, value); }
        public string LastName { get => lastName; set => SetProperty(ref lastName, value); }
        public string Email { get => email; set => SetProperty(ref email, value); }
        public string CurrentPassword { get => currentPassword; set => SetProperty(ref currentPassword, value); }
        public string NewPassword { get => newPassword; set => SetProperty(ref newPassword, value); }
        public string ConfirmPassword { get => confirmPassword; set => SetProperty(ref confirmPassword, value); }
        public string MessageLabel { get => messageLabel; set => SetProperty(ref messageLabel, value); }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // EditProfileSetting has just refreshed the stored profile from the server.
            UserProfile user = SettingsAccessor.GetUserInformation();
            FirstName = user.FirstName;
            LastName = user.LastName;
            // The email field edits UserName, since the profile's user name is its email address.
            Email = user.UserName;
        }

        private async void Save()
        {
            // Password holds the current password; the new one is only checked when given.
            UserProfile user = new UserProfile
            {
                FirstName = (FirstName ?? string.Empty).Trim(),
                LastName = (LastName ?? string.Empty).Trim(),
                UserName = (Email ?? string.Empty).Trim(),
                Password = (CurrentPassword ?? string.Empty).Trim(),
                NewPassword = (NewPassword ?? string.Empty).Trim(),
                ConfirmPassword = (ConfirmPassword ?? string.Empty).Trim()
            };

            // Cleared first so that a message from an earlier attempt does not outlast this one.
            MessageLabel = string.Empty;
            List<string> validationErrors = UserManagement.ValidateProfileEdit(user);
            if (validationErrors.Count > 0)
            {
                // Only the first validation error is shown, even when there are several.
                MessageLabel = validationErrors.First();
                return;
            }

            // Set only at the end of the try block, so an exception anywhere before it leaves the
            // page open.
            bool saved = false;
            DeviceController.ShowLoadingOverlay(false);
            try
            {
                HttpResponseMessage response = await UserManagement.EditProfile(user);
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status becomes an ApiException, so the server's error list
                    // reaches the first catch below.
                    throw HttpRestService.CreateApiException(response);
                }

                // The cached profile changes only after the server has accepted the edit.
                MobileCacheLogic.UpdateCachedUserInfo(user, SettingsAccessor);
                // The stored password signs the app in at the next start, so it follows the change.
                if (!string.IsNullOrEmpty(user.NewPassword))
                {
                    SettingsAccessor.SetUserPassword(user.NewPassword);
                }
                saved = true;
            }
            catch (IxsaTec.CustomExceptions.ApiException ex)
            {
                string errors = string.Join(Environment.NewLine, ex.Errors);
                // An empty Errors list joins to "", which gives the fallback text instead of a
                // blank label.
                MessageLabel = errors.Length > 0 ? errors : "Your profile could not be saved.";
            }
            catch (Exception)
            {
                // Any other exception, including a network failure, is reported as a connection
                // problem.
                MessageLabel = HttpRestService.UnableToConnectMessage;
            }
            // Both catches swallow their exception, so this line runs on every path and the
            // overlay is always hidden.
            DeviceController.HideLoadingOverlay();

            if (saved)
            {
                // Runs after the overlay is hidden and only when the save succeeded.
                await NavigationService.GoBackAsync(new NavigationParameters());
            }
        }
    }
}
