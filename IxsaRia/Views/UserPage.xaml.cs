/*
 * Passes the page's appearing and disappearing events on to its binding context, which is read
 * once when the page is built.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Prism.Mvvm;

using MivaZo.ViewModelInterfaces;

namespace IxsaRia.Views
{
    public partial class UserPage : ContentPage
    {
        private Object context;

        public UserPage()
        {
            InitializeComponent();
            // This is read after InitializeComponent so that a context set while the XAML loads is
            // captured; a context assigned later is not the one notified.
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
