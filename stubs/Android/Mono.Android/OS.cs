// Stand-in for Android.OS of Mono.Android: the main looper is a single-thread message loop (with
// its SynchronizationContext), Handler posts to it; build info, bundle and vibrator.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        System.Threading.Thread thread;

        public static Looper MainLooper { get; private set; }

        public bool IsCurrentThread => thread == System.Threading.Thread.CurrentThread;

        /// <summary>Makes the calling thread the main (UI) thread, with a context that posts to it.</summary>
        public static void PrepareMainLooper()
        {
            MainLooper = new Looper { thread = System.Threading.Thread.CurrentThread };
            SynchronizationContext.SetSynchronizationContext(new LooperContext(MainLooper));
        }

        /// <summary>Runs the main looper's messages in order on the calling thread until Quit.</summary>
        public static void Loop()
        {
            foreach (var action in MainLooper.queue.GetConsumingEnumerable())
                action();
        }

        public void Quit() => queue.CompleteAdding();

        internal bool Post(Action action)
        {
            if (queue.IsAddingCompleted)
                return false;
            queue.Add(action);
            return true;
        }

        class LooperContext : SynchronizationContext
        {
            readonly Looper looper;
            public LooperContext(Looper looper) { this.looper = looper; }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    looper.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;
        public Handler(Looper looper) { this.looper = looper; }

        public bool Post(Action action) => looper.Post(action);
    }

    public sealed class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { Tiramisu = 33 }

    public class Build
    {
        public class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    /// <summary>The host has no vibration motor: a vibration is felt by nobody.</summary>
    public class Vibrator : Java.Lang.Object
    {
        public virtual void Vibrate(VibrationEffect vibe) { }
    }

    public class VibrationEffect : Java.Lang.Object
    {
        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect();
    }
}
