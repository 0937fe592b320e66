/*
 * Declares the UI delegate type and holds the IUiThreadRunner resolved through DependencyService.
 */
using Xamarin.Forms;

namespace IxsaTec.Util
{
    public static class ThreadRunnerAccess
    {
        public delegate void FunctionToRunOnUI(object message);

        public static readonly IUiThreadRunner UiThreadRunner = DependencyService.Get<IUiThreadRunner>();
    }
}
