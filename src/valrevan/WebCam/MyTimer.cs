/*
 * Wraps Device.StartTimer in an object that can be started and stopped, running the callback every
 * timespan until Stop is called or the app reports it is destroyed. Stop swaps in a fresh
 * CancellationTokenSource and cancels the old one. The loop that Start bound to the old source
 * then ends at its next tick, and the timer can be started again.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    /// <summary>
    /// Timer class that hangs off the Xamarin.Forms UI thread so that the callback is executed on the UI thread.
    /// </summary>
    public class MyTimer
    {
        private readonly TimeSpan timespan;
        private readonly Action callback;
        private CancellationTokenSource cancellation;
        private bool started;

        public MyTimer(TimeSpan timespan, Action callback)
        {
            this.timespan = timespan;
            this.callback = callback;

            this.cancellation = new CancellationTokenSource();
        }

        public void Start()
        {
            // A second Start before Stop is ignored, so repeated calls do not stack loops.
            if (started)
            {
                return;
            }
            started = true;
            var cts = this.cancellation; // safe copy
            Device.StartTimer(timespan,
                () =>
                {
                    // Stop cancels this same source, so the check below ends the loop in this tick
                    // without a callback.
                    if (App.Instance.destroyed)
                    {
                        Stop();
                    }
                    if (cts.IsCancellationRequested)
                        return false;
                    callback();
                    return true;
                });
        }
        public void Stop()
        {
            if (!started)
            {
                return;
            }
            started = false;
            Interlocked.Exchange(ref this.cancellation, new CancellationTokenSource()).Cancel();
        }
    }
}
