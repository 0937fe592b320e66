/*
 * Asks the server to email a password reset link to the entered address and shows the outcome in
 * MessageLabel. A failed status and a thrown exception each produce their own message.
 */
using System;
using System.Net.Http;
using System.Windows.Input;
using IxsaTec;
using MivaZo.Logic;
using Prism.Navigation;
using Xamarin.Forms;

namespace MivaZo
{
    public class ForgotPasswordPageViewModel : BaseLoginViewModel
    {
        public ForgotPasswordPageViewModel(INavigationService navigationService) : base(navigationService)
        {
            SendEmail = new Command(OnSendEmailButtonClicked);
        }

        public ICommand SendEmail { get; set; }

        private async void OnSendEmailButtonClicked()
        {
            MessageLabel = string.Empty;
            try
            {
                // A null email is sent as an empty string, which leaves the server to reject it.
                HttpResponseMessage response = await UserManagement.ForgotPassword(Email == null ? string.Empty : Email.Trim());
                // Only the status code decides the message, and the response body is not read.
                MessageLabel = response.IsSuccessStatusCode
                    ? "An email with a link to reset your password has been sent."
                    : "The email could not be sent.  Please check the email address and try again.";
            }
            catch (Exception)
            {
                MessageLabel = HttpRestService.UnableToConnectMessage;
            }
        }
    }
}
