/*
 * Hosts a popover master-detail menu whose view model comes from the XAML-assigned binding context
 * and receives the page's appearing and disappearing events.
 */
using System;
using Xamarin.Forms;
using MivaZo;
using MivaZo.ViewModelInterfaces;

namespace IxsaRia.Views
{
    public partial class MenuPage : MasterDetailPage
    {
        private MenuPageViewModel context;

        public MenuPage()
        {
            InitializeComponent();

            // The view model is read after InitializeComponent, since the XAML sets the binding
            // context.
            context = BindingContext as MenuPageViewModel;

            MasterBehavior = MasterBehavior.Popover;
            if (Device.RuntimePlatform.Equals("iOS"))
            {
                IsGestureEnabled = false;
            }
        }

        protected override void OnAppearing()
        {
            context.HandleOnAppearing();
        }

        protected override void OnDisappearing()
        {
            context.HandleOnDisappearing();
        }
    }
}
