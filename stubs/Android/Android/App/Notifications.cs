// Stand-in for Android.App notifications and pending intents: the notification manager keeps what was posted,
// and a notification's content intent can be sent as the system does when it is tapped.
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.App
{
    [System.Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000
    }

    public sealed class PendingIntent : Java.Lang.Object, IParcelable
    {
        static readonly Dictionary<(bool, int, System.Type, string), PendingIntent> issued = new Dictionary<(bool, int, System.Type, string), PendingIntent>();
        readonly Context context;
        readonly bool activity;
        Intent intent;

        PendingIntent(Context context, bool activity, Intent intent)
        {
            this.context = context;
            this.activity = activity;
            this.intent = intent;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(context, true, requestCode, intent, flags);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(context, false, requestCode, intent, flags);

        // Equal request code and intent give the same pending intent; UpdateCurrent gives it the new extras.
        static PendingIntent Get(Context context, bool activity, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (issued)
            {
                // The key compares only component and action. Android also compares data, type and
                // categories when matching intents.
                var key = (activity, requestCode, intent.Component, intent.Action);
                if (!issued.TryGetValue(key, out PendingIntent pending))
                {
                    issued[key] = pending = new PendingIntent(context, activity, intent);
                }
                else if (flags.HasFlag(PendingIntentFlags.UpdateCurrent))
                {
                    pending.intent = intent;
                }
                return pending;
            }
        }

        public void Send()
        {
            if (activity)
            {
                context.StartActivity(intent);
            }
            else
            {
                context.SendBroadcast(intent);
            }
        }
    }

    public class Notification : Java.Lang.Object
    {
        public PendingIntent ContentIntent { get; private set; }
        public string Title { get; private set; }
        public string Text { get; private set; }
        public int SmallIcon { get; private set; }
        public bool AutoCancel { get; private set; }
        public Android.Net.Uri Sound { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();

            public Builder(Context context)
            {
            }

            public Builder SetContentIntent(PendingIntent intent) => Set(() => n.ContentIntent = intent);
            public Builder SetContentTitle(string title) => Set(() => n.Title = title);
            public Builder SetContentText(string text) => Set(() => n.Text = text);
            public Builder SetSmallIcon(int icon) => Set(() => n.SmallIcon = icon);
            public Builder SetAutoCancel(bool autoCancel) => Set(() => n.AutoCancel = autoCancel);
            public Builder SetSound(Android.Net.Uri sound) => Set(() => n.Sound = sound);

            public Notification Build() => n;

            Builder Set(System.Action set)
            {
                set();
                return this;
            }
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();
        readonly SortedDictionary<int, Notification> active = new SortedDictionary<int, Notification>();

        /// <summary>The notifications showing, by id.</summary>
        public IReadOnlyDictionary<int, Notification> ActiveNotifications
        {
            get
            {
                lock (active)
                {
                    return new SortedDictionary<int, Notification>(active);
                }
            }
        }

        public void Notify(int id, Notification notification)
        {
            lock (active)
            {
                active[id] = notification;
            }
        }

        public void Cancel(int id)
        {
            lock (active)
            {
                active.Remove(id);
            }
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string uri;

        Uri(string uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// A null string is accepted here, unlike Android's Uri.Parse, which throws for null.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => uri;
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");
    }
}
