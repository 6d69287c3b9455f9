// Stand-in for Android.OS.Looper: the app's main-thread loop. Posted actions and timers run on the thread that
// runs the loop (RunUntil / RunPending), which is the main thread while it runs.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public class Looper
    {
        public static Looper MainLooper { get; } = new Looper();

        readonly object gate = new object();
        readonly Queue<Action> actions = new Queue<Action>();
        readonly List<(DateTime Due, TimeSpan Interval, Func<bool> Callback)> timers = new List<(DateTime, TimeSpan, Func<bool>)>();
        readonly LoopSynchronizationContext context;
        bool ranSinceIdle;

        Looper()
        {
            context = new LoopSynchronizationContext(this);
        }

        /// <summary>The thread that runs (or last ran) the loop.</summary>
        public Thread Thread { get; private set; } = Thread.CurrentThread;

        public bool IsCurrentThread => Thread == Thread.CurrentThread;

        /// <summary>Runs when the loop has nothing left to do after running something: the platform draws a frame then.</summary>
        internal event Action Idle;

        public void Post(Action action)
        {
            lock (gate)
            {
                actions.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (gate)
            {
                timers.Add((DateTime.UtcNow + interval, interval, callback));
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs posted actions and due timers on the calling thread until condition() holds or the time is up.</summary>
        public bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            return Run(() =>
            {
                while (!condition())
                {
                    if (!RunOnce() && !RanIdle())
                    {
                        lock (gate)
                        {
                            DateTime now = DateTime.UtcNow;
                            if (now >= end)
                            {
                                break;
                            }
                            if (actions.Count == 0)
                            {
                                DateTime wake = end;
                                foreach (var t in timers)
                                {
                                    wake = t.Due < wake ? t.Due : wake;
                                }
                                Monitor.Wait(gate, (int)Math.Clamp((wake - now).TotalMilliseconds, 0, 1000));
                            }
                        }
                    }
                }
                return condition();
            });
        }

        /// <summary>Runs what is posted and due now, then returns.</summary>
        public void RunPending()
        {
            Run(() =>
            {
                while (RunOnce() || RanIdle())
                {
                }
                return true;
            });
        }

        bool RanIdle()
        {
            if (!ranSinceIdle)
            {
                return false;
            }
            ranSinceIdle = false;
            Idle?.Invoke();
            return true;
        }

        bool Run(Func<bool> body)
        {
            ranSinceIdle = true;
            var previous = SynchronizationContext.Current;
            Thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                return body();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Runs one posted action or one due timer; false when there was nothing to run.
        bool RunOnce()
        {
            Action action = null;
            lock (gate)
            {
                if (actions.Count > 0)
                {
                    action = actions.Dequeue();
                }
                else
                {
                    int i = timers.FindIndex(t => t.Due <= DateTime.UtcNow);
                    if (i < 0)
                    {
                        return false;
                    }
                    var timer = timers[i];
                    timers.RemoveAt(i);
                    action = () =>
                    {
                        if (timer.Callback())
                        {
                            StartTimer(timer.Interval, timer.Callback);
                        }
                    };
                }
            }
            ranSinceIdle = true;
            action();
            return true;
        }

        class LoopSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;

            public LoopSynchronizationContext(Looper looper)
            {
                this.looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread)
                {
                    d(state);
                }
                else
                {
                    using var done = new ManualResetEventSlim();
                    looper.Post(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
