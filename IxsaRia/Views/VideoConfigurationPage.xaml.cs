/*
 * Code-behind for a Xamarin.Forms page whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxsaRia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VideoConfigurationPage : ContentPage
    {
        public VideoConfigurationPage()
        {
            // Builds the XAML-declared controls; named elements stay null until this call returns.
            InitializeComponent();
        }
    }
}
