// Stand-in for Prism's IPlatformInitializer, IContainerRegistry and RegisterForNavigation (Prism is not
// served here). A navigation name maps to a page type, a page type to its view model type.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Prism
{
    public interface IPlatformInitializer
    {
    }
}

namespace Prism.Ioc
{
    /// <summary>The app's container as RegisterTypes gets it.</summary>
    public interface IContainerRegistry
    {
        /// <summary>Builds a type; a constructor asking for INavigationService gets one bound to page.</summary>
        object Resolve(Type type, Page page);
    }

    public static class ContainerRegistryExtensions
    {
        internal static IContainerRegistry Container;
        internal static readonly Dictionary<string, Type> Views = new Dictionary<string, Type>();
        internal static readonly Dictionary<Type, Type> ViewModels = new Dictionary<Type, Type>();

        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name) where TView : Page
        {
            RegisterForNavigation<TView>(containerRegistry, name);
            ViewModels[typeof(TView)] = typeof(TViewModel);
        }

        public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name) where TView : Page
        {
            Container = containerRegistry;
            Views[name] = typeof(TView);
        }

        internal static Page CreatePage(string name) => (Page)Container.Resolve(Views[name], null);
    }
}
