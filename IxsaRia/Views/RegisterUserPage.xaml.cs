using System;

using Xamarin.Forms;

namespace IxsaRia.Views
{
	public partial class RegisterUserPage : ContentPage
	{
		public RegisterUserPage ()
		{
			// Runs first because it creates the licenseAgreement element used below.
			InitializeComponent ();

            var gesture = new TapGestureRecognizer();
            // Every tap hands the agreement address to the platform to open outside the app.
            gesture.Tapped += (s, e) =>
            {
                // handle the tap
                Device.OpenUri(new Uri("http://portal.example/eula"));
            };
            licenseAgreement.GestureRecognizers.Add(gesture);
        }
	}
}
