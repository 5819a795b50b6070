using System;
using System.Threading;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Runs an action once after the given seconds, or every so many seconds when repeating;
    /// immediately also runs it at once.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        readonly Timer timer;

        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool immediately)
        {
            int period = Math.Max(1, seconds) * 1000;
            timer = new Timer(_ => action(), null, immediately ? 0 : period, repeat ? period : Timeout.Infinite);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// Calls onTimedout every so many seconds once started, and at once on PollNow.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;
        readonly object sync = new object();
        SOLNOTECTimer timer;
        bool disposed;

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start(" + seconds + ")");
            lock (sync)
            {
                if (disposed)
                    return;
                timer?.Dispose();
                timer = new SOLNOTECTimer(() => onTimedout?.Invoke(), seconds, true, false);
            }
        }

        /// <summary>Polls on the caller's thread.</summary>
        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling.PollNow()");
            if (!disposed)
                onTimedout?.Invoke();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling.Dispose()");
            lock (sync)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
