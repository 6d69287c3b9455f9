/*
 * Runs a script callback on a Xamarin.Forms device timer. The constructor starts the timer. Each
 * tick runs the callback unless the timer is cancelled, ignoring any exception it throws. The
 * timer repeats until it is cancelled or was created to run once; it then marks itself finished
 * and removes itself from its ScriptTimers parent.
 */
using System;
using Jint.Native;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    public class ScriptTimer
    {
        public int TimerId { get; private set; }
        public Func<JsValue, JsValue[], JsValue> Callback { get; private set; }
        public bool RunOnce { get; private set; }
        public TimeSpan Interval { get; private set; }
        public bool Finished { get; private set; }
        public bool Cancelled { get; private set; }

        public ScriptTimers Parent { get; private set; }

        public ScriptTimer(ScriptTimers parent, int timerId, Func<JsValue, JsValue[], JsValue> callback, TimeSpan interval, bool runOnce)
        {
            Parent = parent;
            TimerId = timerId;
            Callback = callback;
            Interval = interval;
            RunOnce = runOnce;

            // Starts at construction; the first call comes after one interval.
            Device.StartTimer(interval, ExecuteTimer);
        }

        public bool ExecuteTimer()
        {
            if (!Cancelled)
            {
                try
                {
                    Callback(Jint.Native.JsValue.Undefined, new Jint.Native.JsValue[] { });
                }
                catch
                {

                }
            }

            if (Cancelled || RunOnce)
            {
                Finished = true;
                Parent.Remove(this);

                // Returning false stops Device.StartTimer from scheduling more ticks.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only sets a flag, so the timer stops and leaves Parent at its next tick. Returns false
        /// if it is already cancelled or finished.
        /// </summary>
        public bool Cancel()
        {
            if (!Cancelled && !Finished)
            {
                Cancelled = true;

                return true;
            }

            return false;
        }
    }
}
