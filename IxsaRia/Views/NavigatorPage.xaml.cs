/*
 * Builds a navigation page that, on iOS only, paints its bar with the app's Black resource and
 * white text.
 */
using System;
using Xamarin.Forms;
using MivaZo;
using MivaZo.ViewModelInterfaces;

namespace IxsaRia.Views
{
    public partial class NavigatorPage : NavigationPage
    {
        public NavigatorPage()
        {
            InitializeComponent();
            if(Device.RuntimePlatform.Equals("iOS"))
            {
                // Black hex is the fallback when there is no current application, no resources or
                // no Black key.
                Color barBackgroundColor = Color.FromHex("000000");
                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.ContainsKey("Black")) {
                    barBackgroundColor = (Color) Application.Current.Resources["Black"];
                }
                BarBackgroundColor = barBackgroundColor;
                BarTextColor = Color.White;
            }
        }
    }
}
