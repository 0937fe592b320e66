/*
 * Code-behind for a Xamarin.Forms page that only loads its XAML-declared layout when constructed.
 */
using Prism.Mvvm;
using Prism.Unity;
using Prism;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;


namespace IxsaRia.Views
{
    public partial class CoachNamePage : ContentPage
    {
        public CoachNamePage()
        {
            // Builds the controls declared in the paired XAML file, so it must run before they are
            // used.
            InitializeComponent();
        }

    }
}
