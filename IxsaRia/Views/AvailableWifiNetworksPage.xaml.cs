/*
 * Xamarin.Forms page that only builds its layout from the XAML markup.
 */
using Xamarin.Forms;

namespace IxsaRia.Views
{
    public partial class AvailableWifiNetworksPage : ContentPage
    {
        public AvailableWifiNetworksPage()
        {
            InitializeComponent();
        }
    }
}
