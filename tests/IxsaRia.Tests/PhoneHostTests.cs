/*
 * Drives the app's start through a text phone host. The host shows each screen as text with
 * numbered controls, and the test sends typed commands (type, tap, quit). Number reads a control's
 * number from the latest screen with a regex.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using AndroidHost;
using IxsaRia.Droid;
using Xunit;

namespace IxsaRia.Tests
{
    /// <summary>The start job through the phone host (stubs/AndroidHost), as a user types it.</summary>
    [Collection("App")]
    public class PhoneHostTests
    {
        // The number the screen gives the first control shown as this text.
        private static string Number(string screen, string control) => Regex.Match(screen, @"\[(\d+)\] " + Regex.Escape(control)).Groups[1].Value;

        [Fact]
        public void TypedLinesReachLogInFillItAndOpenSignUp()
        {
            Environment.SetEnvironmentVariable("ANDROID_DATA_DIR", Path.Combine(Path.GetTempPath(), "ixsaria-phone-" + Guid.NewGuid()));
            var host = new Host();
            try
            {
                var screen = host.Start(typeof(MainActivity).Assembly);
                Assert.StartsWith("=== Log In ===", screen);

                // Control numbers are looked up again on each new screen rather than fixed,
                // because every Execute returns a fresh screen.
                screen = host.Execute("type " + Number(screen, "entry") + " driver@example.com");
                screen = host.Execute("type " + Number(screen, "password") + " driver123");
                Assert.Contains("entry \"driver@example.com\"", screen);
                // The password shows as nine asterisks, one for each character of driver123.
                Assert.Contains("password \"*********\"", screen);

                // A tap on a number with no control gives an error text rather than a new screen.
                Assert.StartsWith("No control 99 on the screen", host.Execute("tap 99"));

                screen = host.Execute("tap " + Number(screen, "toolbar \"Sign Up\""));
                Assert.StartsWith("=== Sign Up ===", screen);
            }
            finally
            {
                // Quit runs in finally, so the host stops even after a failed assertion.
                host.Execute("quit");
            }
        }
    }
}
