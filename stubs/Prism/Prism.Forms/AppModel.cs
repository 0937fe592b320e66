// Stand-in for Prism's IApplicationLifecycleAware and the Prism.Events namespace (Prism is not served here).
namespace Prism.AppModel
{
    /// <summary>PrismApplication calls it on the current page's view model when the app sleeps or resumes.</summary>
    public interface IApplicationLifecycleAware
    {
        void OnResume();
        void OnSleep();
    }
}

namespace Prism.Events
{
    // Nothing from this namespace is used; a file imports it.
    internal static class Imported
    {
    }
}
