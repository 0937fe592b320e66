using MivaZo.ViewModelInterfaces;
using Xamarin.Forms.Xaml;

namespace IxsaRia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnableLocationPage
    {
        private object Context;


        /// <summary>
        /// Constructor just BindsContext
        /// </summary>
        public EnableLocationPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent: the XAML autowires the view model there, so
            // BindingContext is unset before it.
            Context = BindingContext;
        }

        /// <summary>
        /// The view model must implement IPageNavigationAware; otherwise the cast gives null and
        /// this throws.
        /// </summary>
        protected override void OnAppearing()
        {
            //call the interface method that the viewmodel implements for OnAppearing
            (Context as IPageNavigationAware).HandleOnAppearing();
        }

        protected override void OnDisappearing()
        {
            //call the interface method that the viewmodel implements OnDisappearing
            (Context as IPageNavigationAware).HandleOnDisappearing();
        }
    }
}
