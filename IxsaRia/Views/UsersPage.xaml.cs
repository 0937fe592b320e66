/*
 * Adds a pairing toolbar button bound to the page's binding context and passes the page's
 * appearing and disappearing events to that context as IPageNavigationAware.
 */
using Xamarin.Forms;
using Prism.Mvvm;
using MivaZo.ViewModelInterfaces;

namespace IxsaRia.Views
{
    public partial class UsersPage : ContentPage
    {
        object context;

        public UsersPage()
        {
            InitializeComponent();

            var startPairingItem = new ToolbarItem { Text = "Enable Pairing" };
            startPairingItem.SetBinding(MenuItem.CommandProperty, "PairCommand");
            ToolbarItems.Add(startPairingItem);

            // Captured once here, so a binding context assigned after construction is not seen by
            // the handlers below.
            context = this.BindingContext;
        }

        /// <summary>
        /// The captured context must implement IPageNavigationAware; otherwise the cast yields null
        /// and the call throws.
        /// </summary>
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
