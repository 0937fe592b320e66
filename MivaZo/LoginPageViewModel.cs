/*
 * Stores the entered email and password as the user's profile, then signs in with them through
 * UserManagement, which also navigates on success. Each kind of failure maps to its own message in
 * MessageLabel.
 */
using System;
using System.Windows.Input;
using SoldeVo;
using IxsaTec;
using MivaZo.Logic;
using Prism.Navigation;
using Xamarin.Forms;

namespace MivaZo
{
    public class LoginPageViewModel : BaseLoginViewModel
    {
        public LoginPageViewModel(INavigationService navigationService) : base(navigationService)
        {
            Login = new Command(OnLoginButtonClicked);
            ForgotPassword = new Command(OnForgotPasswordButtonClicked);
            SignUp = new Command(OnSignUpButtonClicked);
        }

        public ICommand Login { get; set; }

        public ICommand ForgotPassword { get; set; }

        public ICommand SignUp { get; set; }

        private async void OnLoginButtonClicked()
        {
            // Cleared so that an earlier error does not stay beside a new attempt.
            MessageLabel = string.Empty;

            // Trimmed as on sign-up, which stores the password trimmed. Login reads the stored
            // credentials.
            SettingsAccessor.SetUserInformation(new UserProfile
            {
                UserName = Email == null ? string.Empty : Email.Trim(),
                Password = Password == null ? string.Empty : Password.Trim()
            });

            try
            {
                // The overlay is shown inside try, so the finally block hides it on success and
                // after every exception.
                DeviceController.ShowLoadingOverlay(false);
                await UserManagement.LoginAndNavigate(SettingsAccessor, NavigationService);
            }
            catch (UnauthorizedAccessException)
            {
                // The catches run most specific first. Rejected credentials arrive as
                // UnauthorizedAccessException. A missing connection gets the shared connection
                // message, and anything else gets a generic server error.
                MessageLabel = "Incorrect email or password.";
            }
            catch (IxsaTec.CustomExceptions.NoInternetException)
            {
                MessageLabel = HttpRestService.UnableToConnectMessage;
            }
            catch (Exception)
            {
                MessageLabel = "Error connecting to the web server.";
            }
            finally
            {
                DeviceController.HideLoadingOverlay();
            }
        }

        private async void OnForgotPasswordButtonClicked()
        {
            await NavigationService.NavigateAsync("ForgotPasswordPage");
        }

        private async void OnSignUpButtonClicked()
        {
            await NavigationService.NavigateAsync(NavigationLogic.RegisterUserPage);
        }
    }
}
