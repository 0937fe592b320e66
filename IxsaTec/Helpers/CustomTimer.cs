using System;
using System.Threading.Tasks;

namespace IxsaTec.Helpers
{
    /// <summary>
    /// Async countdown that polls every 125 ms and runs the callback once the duration elapses,
    /// unless cancelled.
    /// </summary>
    public class CustomTimer
    {
        private int increment = 125; // miliseconds
        private bool block = false;
        private Action callback;
        private int remaining;

        public bool Running { get; private set; }

        public CustomTimer(int duration, Action callback)
        {
            this.Running = false;
            this.Duration = duration;
            this.callback = callback;
        }

        public int Duration { get; set; }

        /// <summary>
        /// async void: callers cannot await this, and exceptions from the callback are not returned
        /// to them.
        /// </summary>
        public async void Start()
        {
            // This is set before the Running check, so calling Start while it is already running
            // restarts the countdown rather than starting a second loop, and a Start after a
            // Cancel lets that loop run the callback again.
            remaining = Duration;
            block = false;

            if (!Running) {
                this.Running = true;

                // The countdown is rounded up to whole 125 ms steps; a duration of 300 waits 375
                // ms.
                while (remaining > 0) {
                    await Task.Delay(increment);
                    remaining -= increment;
                }

                // Cancel sets block, which suppresses the callback. The flag is cleared afterwards
                // so the next run is unaffected.
                if (null != callback && !block) {
                    callback();
                }

                this.Running = false;
                this.block = false;
            }
        }

        /// <summary>
        /// This has no effect when the timer is idle. When it is running, the loop exits within one
        /// 125 ms step.
        /// </summary>
        public void Cancel()
        {
            if (this.Running) {
                this.block = true;
                remaining = 0;
            }
        }
        /// <summary>
        /// Extends a running countdown. When idle, it only sets remaining, and Start resets that
        /// anyway.
        /// </summary>
        public void Restart()
        {
            remaining = Duration;
        }
    }
}
