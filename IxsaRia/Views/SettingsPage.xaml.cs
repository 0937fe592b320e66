/*
 * Settings page code-behind that passes its appearing and disappearing events to the binding
 * context as IPageNavigationAware.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MivaZo.ViewModelInterfaces;

namespace IxsaRia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage{
		
		private object context;
		
        public SettingsPage()
		{
			InitializeComponent();
			
			// Read after InitializeComponent, so a context set in XAML is the one both lifecycle
			// overrides use.
			context = this.BindingContext;
		}
		
		protected override void OnAppearing(){
           (context as IPageNavigationAware).HandleOnAppearing();
        }

        protected override void OnDisappearing(){
            (context as IPageNavigationAware).HandleOnDisappearing();
        }
    }
}
