/*
 * Exposes timer functions to scripts by handing every call to one ScriptTimers instance per
 * context. setTimeout and setInterval differ only in the flag passed to Start, true for
 * setTimeout, and both clear functions call the same Cancel.
 */
using System;
using Jint.Native;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// The scripts' "util" object: browser-style timers that run on the main thread.
    /// </summary>
    public class ContextUtilities
    {
        Context p_context;
        ScriptTimers p_timers = new ScriptTimers();

        public ContextUtilities(Context context)
        {
            p_context = context;
        }

        public int setTimeout(Func<JsValue, JsValue[], JsValue> callback, double milliseconds)
        {
            return p_timers.Start(callback, milliseconds, true);
        }

        public int setInterval(Func<JsValue, JsValue[], JsValue> callback, double milliseconds)
        {
            return p_timers.Start(callback, milliseconds, false);
        }

        /// <summary>
        /// Cancels by id alone, so this and clearInterval can each stop a timer started by either
        /// function.
        /// </summary>
        public void clearTimeout(int timerId)
        {
            p_timers.Cancel(timerId);
        }

        public void clearInterval(int timerId)
        {
            p_timers.Cancel(timerId);
        }
    }
}
