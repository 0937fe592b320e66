/*
 * Platform contract for running one-argument delegates, with or without a return value.
 */
using System;

namespace IxsaTec.Util
{
    public interface IUiThreadRunner
    {
        void Run<T>(Action<T> function, T param);
        U Run<T, U>(Func<T, U> function, T param);
        void RunOnUiThread(ThreadRunnerAccess.FunctionToRunOnUI function, object message);
    }
}
