using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace IxsaRia.Views
{
    /// <summary>The coach software updating content page view.</summary>
    /// <seealso cref="T:Xamarin.Forms.ContentPage"/>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CoachSoftwareUpdating : ContentPage
    {
        /// <summary>Default constructor.</summary>
        public CoachSoftwareUpdating()
        {
            // Loads the compiled XAML; its AutowireViewModel setting attaches the view model the
            // bindings read.
            InitializeComponent();
        }
    }
}
