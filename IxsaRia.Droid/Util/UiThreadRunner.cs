/*
 * Runs a callback with its single argument on the Android UI thread by handing a closure to the
 * current Forms activity. The message-delegate method and the generic Action method each wrap
 * their callback and argument the same way.
 */
using IxlaRo;
using System;
using IxsaTec.Util;
using Xamarin.Forms;

namespace IxsaRia.Droid.Util
{
    class UiThreadRunner : IUiThreadRunner
    {
        public void RunOnUiThread(ThreadRunnerAccess.FunctionToRunOnUI function, object message)
        {
            var context = Forms.Context as Android.App.Activity;
            context.RunOnUiThread(() => function(message));
        }

        public void Run<T>(Action<T> function, T param)
        {
            var context = Forms.Context as Android.App.Activity;
            context.RunOnUiThread(() => function(param));
        }

        public U Run<T, U>(Func<T, U> function, T param)
        {
            throw new NotImplementedException();
        }
    }
}
