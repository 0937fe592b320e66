/*
 * Handles the sign-up form: it trims the entered fields into a profile, validates them together
 * with the EULA flag, and posts the profile as JSON to the account registration endpoint. On
 * success it stores the new credentials and runs the normal login-and-navigate flow. On failure it
 * sets MessageLabel to a message chosen by the kind of exception.
 */
using SolreDor;
using SoldeVo;
using IxsaTec;
using Settings = IxsaTec.Settings;
using MivaZo.Helpers;
using MivaZo.Logic;
using Newtonsoft.Json;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Input;
using Xamarin.Forms;

namespace MivaZo
{
    public class RegisterUserPageViewModel : BaseLoginViewModel
    {
        public RegisterUserPageViewModel(INavigationService navigationService) : base(navigationService)
        {
            SignUp = new Command(OnSignUpButtonClicked);
            Login = new Command(OnLoginButtonClicked);
        }

        public ICommand SignUp { get; set; }

        public ICommand Login { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string ConfirmPassword { get; set; }

        private bool acceptedEula;
        public bool AcceptedEula
        {
            get
            {
                return acceptedEula;
            }

            set
            {
                acceptedEula = value;
                OnPropertyChanged("AcceptedEula");
            }
        }

        private async void OnLoginButtonClicked()
        {
            await NavigationService.NavigateAsync(NavigationLogic.LoginPage);
        }        

        /// <summary>
        /// Null fields become empty strings, and every value is trimmed, passwords included, so "
        /// pass " is sent as "pass".
        /// </summary>
        private async void OnSignUpButtonClicked()
        {
            UserProfile user = new UserProfile()
            {
                FirstName = FirstName == null ? string.Empty : FirstName.Trim(),
                LastName = LastName == null ? string.Empty : LastName.Trim(),
                UserName = Email == null ? string.Empty : Email.Trim(),
                ConfirmPassword = ConfirmPassword == null ? string.Empty : ConfirmPassword.Trim(),
                Password = Password == null ? string.Empty : Password.Trim()
            };

            // Cleared first so that an earlier error does not linger after a new attempt.
            MessageLabel = string.Empty;

            List<string> validationErrors = UserManagement.ValidateRegistration(user, AcceptedEula);

            if (validationErrors.Count == 0)
            {
                try
                {
                    // Send HTTP POST to create an account online so then they
                    // can login on the component device                    
                    string jsonRequest = JsonConvert.SerializeObject(user);

                    // The overlay is hidden in the finally block, whichever path the request
                    // takes.
                    DeviceController.ShowLoadingOverlay(false);
                    HttpResponseMessage response = await HttpRestService.Instance.SendDataUnauthorized(Settings.GlobalConfig.APIUrl + "Account/Register", jsonRequest);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        // A regular login does not set the password needed when logging in on the custom
                        // provider, so we have to set that here as we are effectively "logging in" the user.
                        UserProfile loginProfile = new UserProfile { UserName = user.UserName, Password = user.Password };
                        // Only the user name and password are stored, before LoginAndNavigate is
                        // given the same SettingsAccessor.
                        SettingsAccessor.SetUserInformation(loginProfile);

                        await UserManagement.LoginAndNavigate(SettingsAccessor, NavigationService);
                    }
                    else
                    {
                        // A non-success status is turned into an exception so that the catch
                        // blocks below choose the message.
                        throw HttpRestService.CreateApiException(response);
                    }
                }
                catch (AggregateException)
                {
                    MessageLabel = "Errors have occurred.";
                }
                catch (IxsaTec.CustomExceptions.ApiException ex)
                {
                    StringBuilder error = new StringBuilder();
                    // Each API error goes on its own line, so two errors show as two lines.
                    foreach(string message in ex.Errors)
                    {
                        error.AppendLine(message);
                    }
                    MessageLabel = error.ToString();
                }
                catch (UnauthorizedAccessException)
                {
                    // An unauthorized failure sends the user to the login page instead of showing
                    // an error.
                    OnLoginButtonClicked();
                }
                catch (Exception)
                {
                    // Any other failure is blamed on connectivity when the communication center
                    // reports no Internet, and on the web server otherwise.
                    if (!CommunicationCenter.GetInstance().IsInternetConnected)
                    {
                        MessageLabel = "Sorry, we were unable to create your user account.  Please make sure you have an Internet connection and try again.";
                    }
                    else
                    {
                        MessageLabel = "Error connecting to the web server.";
                    }
                }
                finally
                {
                    DeviceController.HideLoadingOverlay();
                }
            }
            else
            {
                // Only the first validation error is shown, even when several are returned.
                MessageLabel = validationErrors.First();
            }
        }
    }
}
