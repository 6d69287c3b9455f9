/*
 * Handles push messaging intents in a background service, holding a partial wake lock while each
 * one is processed. RunIntentInService creates the shared wake lock once, acquires it and starts
 * the service with the intent. OnHandleIntent sends registration intents to HandleRegistration and
 * receive intents to HandleMessage, then releases the lock whatever happens. HandleRegistration
 * stores or drops the notification token. HandleMessage reads the message extras and passes them
 * to DisplayInternalNotification, which posts a notification that opens the splash screen.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Net;
using Android.Media;

namespace ParentConnectionMobile.Android
{
    #region Classes

    /// <summary>
    /// Gcm intent service.
    /// </summary>
    [Service]
    public class MyIntentService: IntentService
    {
        #region Private Static Fields

        /// <summary>
        /// The s wake lock.
        /// </summary>
        static PowerManager.WakeLock sWakeLock;

        /// <summary>
        /// The LOCK.
        /// </summary>
        static object LOCK = new object();

        #endregion

        #region Methods

        /// <summary>
        /// Runs the intent in service.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="intent">Intent.</param>
        public static void RunIntentInService(global::Android.Content.Context context, Intent intent)
        {
            // The lock makes the shared wake lock get created only once, even when several callers
            // arrive together.
            lock (LOCK)
            {
                if (sWakeLock == null)
                {
                    sWakeLock = PowerManager.FromContext(context).NewWakeLock(
                                                        WakeLockFlags.Partial, "My WakeLock Tag");
                }
            }
            // Wake locks count acquisitions by default, so each call here is balanced by the
            // single release in OnHandleIntent for the intent it started.
            sWakeLock.Acquire();
            // SetClass points the incoming intent at this service while keeping its action and
            // extras for OnHandleIntent.
            intent.SetClass(context, typeof(MyIntentService));
            context.StartService(intent);
        }

        /// <summary>
        /// Handle Intent
        /// </summary>
        /// <param name="intent">Intent.</param>
        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                Context context = this.ApplicationContext;
                string action = intent.Action;

                // Intents with any other action are ignored, but they still reach the finally
                // block that releases the wake lock.
                if (action.Equals("com.google.android.c2dm.intent.REGISTRATION"))
                {
                    HandleRegistration(context, intent);
                }
                else
                    if (action.Equals("com.google.android.c2dm.intent.RECEIVE"))
                {
                    HandleMessage(context, intent);
                }
            }
            finally
            {
                lock (LOCK)
                {
                    if (sWakeLock != null)
                        sWakeLock.Release();
                }
            }
        }

        /// <summary>
        /// Handle Registration
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="intent">Intent.</param>
        protected void HandleRegistration(Context context, Intent intent)
        {
            try
            {
                string registration = intent.GetStringExtra("registration_id");
                string error = intent.GetStringExtra("error");
                string unregistered = intent.GetStringExtra("unregistered");

                // When the intent carries an error nothing changes, and a registration id takes
                // precedence over an unregistered value if both are present.
                if (string.IsNullOrEmpty(error))
                {
                    if (!string.IsNullOrEmpty(registration))
                    {
                        Config.NotificationToken = registration;
                    }
                    else if (!string.IsNullOrEmpty(unregistered))
                    {
                        Config.UnregisterNotifications(unregistered);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Handle Messages
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="intent">Intent.</param>
        protected void HandleMessage(Context context, Intent intent)
        {
            if (intent != null && intent.Extras != null)
            {
                // The title falls back to "Notification" when no title key is present, and without
                // a non-empty message no notification is shown at all.
                string title = "Notification";
                string msg = "";
                bool playSound = false;
                string launchUrl = "";

                foreach (string key in intent.Extras.KeySet())
                {
                    try
                    {
                        // An extra that isn't a string makes this cast throw, and the catch below
                        // skips just that key.
                        string value = (string)intent.Extras.Get(key);

                        if (!string.IsNullOrEmpty(key))
                        {
                            // Keys match case-insensitively, so "Title" and "title" both set the
                            // title. "alert" and "message" feed the same field, so whichever the
                            // bundle yields last wins.
                            switch (key.ToLower())
                            {
                                case "title":
                                    title = value;
                                    break;

                                case "alert":
                                case "message":
                                    msg = value;
                                    break;

                                case "playsound":
                                    // Only the exact value "1" turns sound on; for example, "true"
                                    // or "yes" leave it off.
                                    if (value == "1")
                                    {
                                        playSound = true;
                                    }
                                    break;

                                case "launchurl":
                                    launchUrl = value;
                                    break;
                            }
                        }
                    }
                    catch { }
                }

                // Display Notification
                if (!string.IsNullOrEmpty(msg))
                    DisplayInternalNotification(title, msg, playSound, launchUrl);
            }
        }

        /// <summary>
        /// Display Local Notification
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="msg">Message.</param>
        /// <param name="playSound">If set to <c>true</c> play sound.</param>
        /// <param name="launchUrl">Launch URL.</param>
        protected void DisplayInternalNotification(string title, string msg, bool playSound, string launchUrl)
        {
            var intent = new Intent(this, typeof(splashscreen));

            // The launch URL is passed to the splash screen only when one was sent, so otherwise
            // the splash screen sees no such extra.
            if (!string.IsNullOrEmpty(launchUrl))
                intent.PutExtra("LaunchUrl", launchUrl);

            // With request code 0 and UpdateCurrent, the same pending intent is reused each time
            // and its extras are replaced by the latest ones.
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent);

            var builder = new Notification.Builder(this)
                        .SetContentIntent(pendingIntent)
                        .SetContentTitle(title)
                        .SetContentText(msg)
                        .SetSmallIcon(Resource.Drawable.icon)
                        .SetAutoCancel(true);

            if (playSound)
            {
                // Sound uses the device's default notification sound rather than a bundled file.
                var notificationUri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                builder.SetSound(notificationUri);
            }

            // Notify is called with id 0, so a newer notification replaces the one already shown
            // instead of stacking with it.
            var notification = builder.Build();

            (this.GetSystemService(Context.NotificationService) as NotificationManager).Notify(0, notification);
        }

        #endregion
    }

    #endregion
}
