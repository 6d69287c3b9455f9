using System;
using System.Collections.Generic;
using Jint.Native;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The running timers of one context, numbered from 1; a timer removes itself when done.
    /// </summary>
    public class ScriptTimers : List<ScriptTimer>
    {
        int p_lastTimerId;

        public int Start(Func<JsValue, JsValue[], JsValue> callback, double milliseconds, bool runOnce)
        {
            ScriptTimer timer = new ScriptTimer(this, ++p_lastTimerId, callback, TimeSpan.FromMilliseconds(milliseconds), runOnce);
            Add(timer);
            return timer.TimerId;
        }

        public void Cancel(int timerId)
        {
            Find(timer => timer.TimerId == timerId)?.Cancel();
        }
    }
}
