// Stand-in for Android.OS.Bundle: named values handed to an activity or carried by an intent.
using System.Collections.Generic;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public ICollection<string> KeySet() => values.Keys;

        public Java.Lang.Object Get(string key) => Java.Lang.Object.Box(values.GetValueOrDefault(key));

        public string GetString(string key) => values.GetValueOrDefault(key) as string;

        internal void Put(string key, object value) => values[key] = value;
    }
}
