using System;
using Xamarin.Forms;

namespace LorreDor.Helpers
{
    /// <summary>
    /// One-shot timer: calls back once on the UI thread, interval after the last Start. Stop
    /// drops a pending call.
    /// </summary>
    public class MyTimer
    {
        private readonly TimeSpan interval;
        private readonly Action callback;
        private int started;

        public MyTimer(TimeSpan interval, Action callback)
        {
            this.interval = interval;
            this.callback = callback;
        }

        public void Start()
        {
            int run = ++started;
            Device.StartTimer(interval, () =>
            {
                if (run == started)
                {
                    callback();
                }
                return false;
            });
        }

        public void Stop()
        {
            started++;
        }
    }
}
