/*
 * Forwards the page's appearing and disappearing events to its binding context, which is read once
 * at construction and used as an IPageNavigationAware.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MivaZo.ViewModelInterfaces;

namespace IxsaRia.Views
{
    public partial class FolderPage : ContentPage
    {
        private Object Context;
        public FolderPage()
        {
            InitializeComponent();
            // Read after InitializeComponent so any context set by the XAML is captured; later
            // BindingContext changes are not seen.
            Context = this.BindingContext;
        }

        protected override void OnAppearing()
        {
            (Context as IPageNavigationAware).HandleOnAppearing();
        }
        protected override void OnDisappearing()
        {
            (Context as IPageNavigationAware).HandleOnDisappearing();
        }
    }
}
