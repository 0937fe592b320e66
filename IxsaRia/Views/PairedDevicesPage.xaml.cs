/*
 * Forwards this page's appearing and disappearing events to its binding context, cast to
 * IPageNavigationAware.
 */
using Prism.Mvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prism.Navigation;
using MivaZo;
using MivaZo.ViewModelInterfaces;

namespace IxsaRia.Views
{
    public partial class PairedDevicesPage : ContentPage
    {
        object context;

        public PairedDevicesPage()
        {
            InitializeComponent();

            // Captured only once, after InitializeComponent has run, so a BindingContext assigned
            // later does not receive these calls.
            context = BindingContext;
        }

        protected override void OnAppearing()
        {
            (context as IPageNavigationAware).HandleOnAppearing();
        }

        protected override void OnDisappearing()
        {
            (context as IPageNavigationAware).HandleOnDisappearing();
        }
    }
}
