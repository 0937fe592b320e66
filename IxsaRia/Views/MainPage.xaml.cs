using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxsaRia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MainPage"/> class.
        /// </summary>
        public MainPage()
        {
            // Loads the XAML, which holds only an always-running, centered activity indicator.
            InitializeComponent();
        }
    }
}
