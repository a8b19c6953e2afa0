using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs onTimedout every Start(seconds). The timer is one-shot and re-armed after each cycle, and
    /// cycles hold a lock, so a tick and PollNow never overlap.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;

        readonly object sync = new object();
        readonly object cycle = new object();
        Timer timer;
        int periodMs;
        volatile bool disposed;

        public void Start(int seconds)
        {
            onConsole?.Invoke("Polling every " + seconds + " s");
            lock (sync)
            {
                if (disposed) return;
                periodMs = Math.Max(1, seconds) * 1000;
                timer ??= new Timer(_ => tick());
                timer.Change(periodMs, Timeout.Infinite);
            }
        }

        public void PollNow()
        {
            lock (cycle)
            {
                if (!disposed) onTimedout?.Invoke();
            }
        }

        void tick()
        {
            // An exception must not escape onto the thread pool, where it would end the process.
            try { PollNow(); }
            catch (Exception e) { onConsole?.Invoke("Polling cycle failed: " + e.Message); }
            lock (sync)
            {
                if (!disposed) timer.Change(periodMs, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
