// Stand-in for Android.Content: contexts, intents and broadcast receivers. Activities, services and receivers
// are found by their attributes in the app's assemblies, as the manifest built from them lists them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";

        public virtual Context ApplicationContext => Application.Context;

        public Res.AssetManager Assets { get; } = new Res.AssetManager();

        public Java.Lang.Object GetSystemService(string name) => name == NotificationService ? NotificationManager.Instance : null;

        /// <summary>Starts the app's activity the intent names; it is created on the main loop.</summary>
        public void StartActivity(Intent intent)
        {
            if (intent.Component != null)
            {
                Activity.Start(this, intent);
            }
        }

        /// <summary>Hands the intent to the app's service it names or whose filter takes its action, or to the push service
        /// for its package; none for another package.</summary>
        public void StartService(Intent intent)
        {
            if (intent.Package == PushService.Package)
            {
                PushService.Handle(this, intent);
                return;
            }
            Type type = intent.Component ?? (intent.Package == null ? AppTypes<ServiceAttribute>().FirstOrDefault(t => Takes(t, intent)) : null);
            if (type != null)
            {
                ((IntentService)Activator.CreateInstance(type)).Start(intent);
            }
        }

        /// <summary>Delivers the intent on the main loop to each of the app's receivers that takes its action.</summary>
        public void SendBroadcast(Intent intent)
        {
            foreach (Type type in AppTypes<BroadcastReceiverAttribute>().Where(t => t == intent.Component || Takes(t, intent)))
            {
                var receiver = (BroadcastReceiver)Activator.CreateInstance(type);
                Looper.MainLooper.Post(() => receiver.OnReceive(ApplicationContext, intent));
            }
        }

        static bool Takes(Type type, Intent intent) =>
            type.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action));

        internal static IEnumerable<Type> AppTypes<TAttribute>() where TAttribute : Attribute =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "AndroidStandIn"))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<TAttribute>() != null);
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public string Action { get; set; }

        public Bundle Extras { get; private set; }

        internal Type Component { get; private set; }

        internal string Package { get; private set; }

        public Intent SetPackage(string packageName)
        {
            Package = packageName;
            return this;
        }

        public Intent SetClass(Context packageContext, Type type)
        {
            Component = type;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public string GetStringExtra(string name) => Extras?.GetString(name);

        internal Intent Put(string name, object value)
        {
            (Extras ??= new Bundle()).Put(name, value);
            return this;
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Permission { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's Assets folder, shipped beside its assembly.</summary>
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }
}
