using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxsaRia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoginPage"/> class.
        /// </summary>
        public LoginPage()
        {
            // Loads the XAML, whose Prism autowire attribute supplies the view model for bindings.
            InitializeComponent();
        }
    }
}
