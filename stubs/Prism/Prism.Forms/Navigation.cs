// Stand-in for Prism.Forms' navigation (Prism is not served here): navigation parameters,
// INavigationAware, and a navigation service over Xamarin.Forms pages. "/A/B/C" makes A the app's
// MainPage, B the Detail of A (a MasterDetailPage) or pushed on A (a NavigationPage), and so on;
// a name without the leading "/" goes onto the current NavigationPage. A NavigationPage popped by
// the system back notifies the view models as GoBackAsync does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.Ioc;
using Xamarin.Forms;

[assembly: InternalsVisibleTo("Prism.Unity.Forms")]

namespace Prism.Navigation
{
    public interface INavigationParameters
    {
        bool ContainsKey(string key);
        object this[string key] { get; }
    }

    public class NavigationParameters : INavigationParameters, IEnumerable<KeyValuePair<string, object>>
    {
        readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value) => entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => entries.Any(e => e.Key == key);

        public object this[string key] => entries.FirstOrDefault(e => e.Key == key).Value;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface INavigationAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);
        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationService
    {
        Task NavigateAsync(string name);
        Task NavigateAsync(string name, INavigationParameters parameters);
        Task NavigateAsync(Uri uri, INavigationParameters parameters);
        Task GoBackAsync(INavigationParameters parameters);
    }

    public class PageNavigationService : INavigationService
    {
        readonly Page page;
        // Set while GoBackAsync pops: its own pop notifies once; any other pop is the system back.
        static bool goingBack;

        /// <param name="page">The page whose view model gets this service; null for the application's.</param>
        public PageNavigationService(Page page)
        {
            this.page = page;
        }

        public Task NavigateAsync(string name) => NavigateAsync(name, null);

        // new Uri("/MenuPage/...") is a file: URI on Linux; its path is the route.
        public Task NavigateAsync(Uri uri, INavigationParameters parameters)
            => NavigateAsync(uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString, parameters);

        public async Task NavigateAsync(string name, INavigationParameters parameters)
        {
            List<Page> pages = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ContainerRegistryExtensions.CreatePage).ToList();
            foreach (NavigationPage created in pages.OfType<NavigationPage>())
                created.Popped += (sender, e) =>
                {
                    if (!goingBack)
                        Notify(new List<Page> { e.Page }, ActivePath(((NavigationPage)sender).CurrentPage), null);
                };
            for (int i = 1; i < pages.Count; i++)
            {
                if (pages[i - 1] is MasterDetailPage menu)
                    menu.Detail = pages[i];
                else
                    await ((NavigationPage)pages[i - 1]).PushAsync(pages[i], false);
            }

            NavigationPage stack = name.StartsWith("/") ? null : Stack();
            List<Page> left;
            if (stack != null)
            {
                left = new List<Page> { stack.CurrentPage };
                await stack.PushAsync(pages[0]);
            }
            else
            {
                left = ActivePath(Application.Current.MainPage);
                Application.Current.MainPage = pages[0];
            }
            Notify(left, pages, parameters);
        }

        public async Task GoBackAsync(INavigationParameters parameters)
        {
            NavigationPage stack = Stack();
            goingBack = true;
            Page left;
            try { left = await stack.PopAsync(); }
            finally { goingBack = false; }
            if (left != null)
                Notify(new List<Page> { left }, ActivePath(stack.CurrentPage), parameters);
        }

        // The NavigationPage holding this service's page, else the one now shown.
        NavigationPage Stack()
        {
            for (Element e = page?.Parent; e != null; e = e.Parent)
                if (e is NavigationPage stack)
                    return stack;
            return ActivePath(Application.Current.MainPage).OfType<NavigationPage>().LastOrDefault();
        }

        static void Notify(List<Page> left, List<Page> shown, INavigationParameters parameters)
        {
            parameters = parameters ?? new NavigationParameters();
            foreach (INavigationAware viewModel in ViewModels<INavigationAware>(left))
                viewModel.OnNavigatedFrom(parameters);
            foreach (INavigationAware viewModel in ViewModels<INavigationAware>(shown))
                viewModel.OnNavigatedTo(parameters);
        }

        // A page without a view model of its own inherits its parent's, hence Distinct.
        static IEnumerable<T> ViewModels<T>(IEnumerable<Page> pages)
            => pages.Select(p => p.BindingContext).Distinct().OfType<T>();

        // The pages shown from root down: a MasterDetailPage's Detail, a NavigationPage's top page.
        internal static List<Page> ActivePath(Page root)
        {
            var path = new List<Page>();
            for (Page p = root; p != null; p = p is MasterDetailPage menu ? menu.Detail : (p as NavigationPage)?.CurrentPage)
                path.Add(p);
            return path;
        }
    }
}
