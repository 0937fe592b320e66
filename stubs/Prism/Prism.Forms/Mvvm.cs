// Stand-in for Prism.Forms' Prism.Mvvm (Prism is not served here): BindableBase, and the
// ViewModelLocator.AutowireViewModel attached property that gives a page its registered view model.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            RaisePropertyChanged(propertyName);
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
        }
    }

    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty = BindableProperty.CreateAttached(
            "AutowireViewModel", typeof(bool?), typeof(ViewModelLocator), null, propertyChanged: OnAutowireViewModelChanged);

        public static bool? GetAutowireViewModel(BindableObject bindable) => (bool?)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool? value) => bindable.SetValue(AutowireViewModelProperty, value);

        // Runs while the page's InitializeComponent sets the property, so the view model is there right after it.
        static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only a page type registered with a view model gets one here, whereas Prism also
            // finds an unregistered page's view model by its naming convention.
            if ((bool?)newValue == true && bindable is Page page
                && ContainerRegistryExtensions.ViewModels.TryGetValue(page.GetType(), out Type viewModel))
                page.BindingContext = ContainerRegistryExtensions.Container.Resolve(viewModel, page);
        }
    }
}
