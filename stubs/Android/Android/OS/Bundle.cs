// Stand-in for Android.OS.Bundle: named values handed to an activity or carried by an intent.
using System.Collections.Generic;

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
    }
}
