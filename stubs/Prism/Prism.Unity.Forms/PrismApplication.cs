// Stand-in for Prism.Unity.Forms' PrismApplication (Prism is not served here): builds a Unity container,
// calls RegisterTypes then OnInitialized, and passes sleep and resume to the shown page's view model.
using System;
using System.Linq;
using Prism.AppModel;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using Unity;
using Unity.Resolution;
using Xamarin.Forms;

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        protected INavigationService NavigationService { get; }

        /// <summary>
        /// The initializer goes unused here, whereas Prism lets it register platform types.
        /// </summary>
        protected PrismApplication(IPlatformInitializer initializer)
        {
            var container = new UnityContainer();
            container.RegisterType<IPageDialogService, PageDialogService>();
            RegisterTypes(new UnityContainerRegistry(container));
            NavigationService = new PageNavigationService(null);
            OnInitialized();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();

        protected override void OnSleep()
        {
            ShownViewModel?.OnSleep();
        }

        protected override void OnResume()
        {
            ShownViewModel?.OnResume();
        }

        /// <summary>
        /// Only the shown page's view model is told, whereas Prism also calls the page itself when
        /// it implements IApplicationLifecycleAware.
        /// </summary>
        IApplicationLifecycleAware ShownViewModel
            => PageNavigationService.ActivePath(MainPage).LastOrDefault()?.BindingContext as IApplicationLifecycleAware;
    }

    class UnityContainerRegistry : IContainerRegistry
    {
        readonly IUnityContainer container;

        public UnityContainerRegistry(IUnityContainer container)
        {
            this.container = container;
        }

        public object Resolve(Type type, Page page)
            => container.Resolve(type, new DependencyOverride(typeof(INavigationService), new PageNavigationService(page)));
    }
}
