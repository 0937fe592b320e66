/*
 * Drives the app's cloud account flows end to end against the server at CloudUrl. Each app test
 * runs inside Run, which launches the app through AppHarness and ends it even when the job fails,
 * and works the app through view models the way taps would. NewAccount registers a fresh address
 * directly over HTTP, so an account test starts from a user that no other test touches. LogIn and
 * OpenSettings then take the app to the page under test. The last test needs no app and checks
 * only how an error reply becomes an ApiException.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MivaZo;
using MivaZo.ComponentViewModels.Settings;
using MivaZo.Logic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static IxsaRia.Tests.AppHarness;

namespace IxsaRia.Tests
{
    /// <summary>
    /// These tests share the App collection with the coach tests, so xUnit runs them one at a time
    /// over the single app harness.
    /// </summary>
    [Collection("App")]
    public class CloudJobTests
    {
        const string Pass = "secret1";

        static string NewAccount()
        {
            // The N format gives 32 hex digits with no hyphens, so each call builds a new address.
            string email = $"u{Guid.NewGuid():N}@example.com";
            string body = $"{{\"FirstName\":\"Una\",\"LastName\":\"User\",\"UserName\":\"{email}\",\"Password\":\"{Pass}\",\"ConfirmPassword\":\"{Pass}\"}}";
            using var http = new HttpClient();
            // This blocks on Result, and the test fails here if the server refuses the
            // registration.
            Assert.True(http.PostAsync(CloudUrl + "/api/Account/Register", new StringContent(body, Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            return email;
        }

        static LoginPageViewModel TryLogIn(string email, string password)
        {
            var login = ViewModel<LoginPageViewModel>();
            login.Email = email;
            login.Password = password;
            Tap(login.Login);
            // The view model is returned so the caller can read MessageLabel after a refused
            // sign-in.
            return login;
        }

        static void LogIn(string email)
        {
            TryLogIn(email, Pass);
            // The sign-in counts as done once the paired devices page's view model comes up.
            ViewModel<PairedDevicesPageViewModel>();
        }

        static SettingsPageViewModel OpenSettings()
        {
            Menu("Settings");
            return ViewModel<SettingsPageViewModel>();
        }

        /// <summary>
        /// Settings come in groups, which are flattened before taking the first of type T; First
        /// throws if there is none.
        /// </summary>
        static T Setting<T>(SettingsPageViewModel settings) => settings.Settings.Items.SelectMany(g => g).OfType<T>().First();

        static void Run(Action job)
        {
            Launch();
            // End sits in finally so a failing job does not leave the app running for the next
            // test.
            try { job(); }
            finally { End(); }
        }

        [Fact]
        public void RegisterLandsSignedIn() => Run(() =>
        {
            Tap(ViewModel<LoginPageViewModel>().SignUp);
            var register = ViewModel<RegisterUserPageViewModel>();
            register.FirstName = "Reg";
            register.LastName = "Ister";
            register.Email = $"r{Guid.NewGuid():N}@example.com";
            register.Password = register.ConfirmPassword = Pass;
            register.AcceptedEula = true;
            Tap(register.SignUp);
            ViewModel<PairedDevicesPageViewModel>();
        });

        [Fact]
        public void WrongPasswordFailsOnLogInThenRightOneSignsIn() => Run(() =>
        {
            // This account already exists on the server, and the wrong password must leave the
            // login page shown.
            var login = TryLogIn("driver@example.com", "wrong1");
            Assert.True(WaitFor(() => !string.IsNullOrEmpty(login.MessageLabel)));
            Assert.Equal("Incorrect email or password.", login.MessageLabel);
            Assert.Same(login, Shown().BindingContext);
            TryLogIn("driver@example.com", "driver123");
            ViewModel<PairedDevicesPageViewModel>();
        });

        [Fact]
        public void ForgotPasswordSendsForAKnownAddress() => Run(() =>
        {
            Tap(ViewModel<LoginPageViewModel>().ForgotPassword);
            var forgot = ViewModel<ForgotPasswordPageViewModel>();
            forgot.Email = "driver@example.com";
            Tap(forgot.SendEmail);
            Assert.True(WaitFor(() => !string.IsNullOrEmpty(forgot.MessageLabel)));
            Assert.Equal("An email with a link to reset your password has been sent.", forgot.MessageLabel);
        });

        [Fact]
        public void EditProfileRenamesOnTheServer() => Run(() =>
        {
            LogIn(NewAccount());
            var settings = OpenSettings();
            Launcher.Run(() => Setting<EditProfileSetting>(settings).Selected());
            var edit = ViewModel<EditProfileViewModel>();
            Assert.True(WaitFor(() => edit.FirstName == "Una"));
            edit.FirstName = "Renamed";
            Tap(edit.SaveCommand);
            ViewModel<SettingsPageViewModel>();
            // The server's copy is checked, not the page; Task.Run keeps the awaited call off the
            // test thread before it blocks on Result.
            Assert.Equal("Renamed", Task.Run(UserManagement.GetUserProfileFromServer).Result.FirstName);
        });

        [Fact]
        public void RemoveProfileEndsOnLogInAndTheAccountIsGone() => Run(() =>
        {
            string email = NewAccount();
            LogIn(email);
            var remove = Setting<RemoveProfileSetting>(OpenSettings());
            // This answers yes to the removal confirmation alert.
            AlertAnswer = true;
            Launcher.Run(remove.Selected);
            // The removed account's credentials are tried again and must now be refused.
            var login = TryLogIn(email, Pass);
            Assert.Contains(Alerts, a => a.StartsWith("Remove Profile?"));
            Assert.True(WaitFor(() => !string.IsNullOrEmpty(login.MessageLabel)));
            Assert.Equal("Incorrect email or password.", login.MessageLabel);
        });

        [Fact]
        public void AnErrorReplyWhoseBodyIsNotFlatJsonStillBecomesAnApiException()
        {
            // One body is an HTML page and the other is JSON with a nested object. Neither is flat
            // JSON, yet each must still give an exception carrying the reply's status code.
            foreach (var body in new[] { "<html>Bad Gateway</html>", "{\"Message\":\"m\",\"Detail\":{\"Code\":1}}" })
            {
                var reply = new HttpResponseMessage(System.Net.HttpStatusCode.BadGateway) { Content = new StringContent(body) };
                Assert.Equal(System.Net.HttpStatusCode.BadGateway, IxsaTec.HttpRestService.CreateApiException(reply).StatusCode);
            }
        }
    }
}
