/*
 * Code-behind for a Xamarin.Forms page whose layout comes from its XAML partial.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace IxsaRia.Views
{
    public partial class NoWifiCoachConfigurationPage : ContentPage
    {
        public NoWifiCoachConfigurationPage()
        {
            // Loads the XAML-defined content; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
