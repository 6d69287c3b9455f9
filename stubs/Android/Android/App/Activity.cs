// Stand-in for Android.App activities and services: an activity started by intent is created on the main loop
// and taken to OnCreate; an intent service handles its intents one at a time on a worker thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
    }

    public class Activity : Context
    {
        static readonly List<Activity> running = new List<Activity>();

        public Activity()
        {
            Window = new Window(this);
        }

        /// <summary>The task's activities, the one in front last.</summary>
        public static IReadOnlyList<Activity> Running
        {
            get
            {
                lock (running)
                {
                    return running.ToList();
                }
            }
        }

        /// <summary>True after MoveTaskToBack, until an activity is started again.</summary>
        public static bool TaskInBackground { get; private set; }

        public Intent Intent { get; private set; }

        public Window Window { get; }

        public Context BaseContext => Application.Context;

        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void Finish()
        {
            lock (running)
            {
                running.Remove(this);
            }
        }

        /// <summary>
        /// nonRoot is ignored here and true is always returned. Android's MoveTaskToBack returns
        /// false for a non-root activity when nonRoot is false.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot)
        {
            TaskInBackground = true;
            return true;
        }

        public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

        internal static void Start(Context context, Intent intent)
        {
            Looper.MainLooper.Post(() =>
            {
                var activity = (Activity)Activator.CreateInstance(intent.Component);
                activity.Intent = intent;
                lock (running)
                {
                    running.Add(activity);
                }
                TaskInBackground = false;
                // Only OnCreate runs, with a null bundle. Android then also calls OnStart and
                // OnResume.
                activity.OnCreate(null);
            });
        }
    }

    public abstract class IntentService : Context
    {
        static readonly object gate = new object();
        static Task worker = Task.CompletedTask;

        protected abstract void OnHandleIntent(Intent intent);

        // What escapes OnHandleIntent crashes the app, as on a phone: it is thrown on the main loop.
        internal void Start(Intent intent)
        {
            lock (gate)
            {
                worker = worker.ContinueWith(_ =>
                {
                    try
                    {
                        OnHandleIntent(intent);
                    }
                    catch (Exception ex)
                    {
                        var crash = ExceptionDispatchInfo.Capture(ex);
                        Looper.MainLooper.Post(crash.Throw);
                    }
                });
            }
        }
    }
}
