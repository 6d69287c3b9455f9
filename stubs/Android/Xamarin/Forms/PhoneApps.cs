// Stand-in for the phone's apps and clipboard, which the app reaches through MessagingCenter: "CanOpenUri" asks
// whether some app takes a URI (the URI schemes in the setting DEVICE_APPS, a comma list; none set: the phone's own
// browser, dialer, messages, maps and store, and no mail client), and "SetClipboardText" copies text, recorded in
// Forms.PlatformRequests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    static class PhoneApps
    {
        public static void Subscribe()
        {
            MessagingCenter.Unsubscribe<Application, Tuple<Uri, List<bool>>>(typeof(PhoneApps), "CanOpenUri");
            MessagingCenter.Unsubscribe<Application, string>(typeof(PhoneApps), "SetClipboardText");
            MessagingCenter.Subscribe<Application, Tuple<Uri, List<bool>>>(typeof(PhoneApps), "CanOpenUri", (app, query) =>
                query.Item2.Add((Environment.GetEnvironmentVariable("DEVICE_APPS") ?? "http,https,tel,sms,geo,market").Split(',').Contains(query.Item1.Scheme)));
            MessagingCenter.Subscribe<Application, string>(typeof(PhoneApps), "SetClipboardText", (app, text) =>
            {
                lock (Forms.PlatformRequests)
                {
                    Forms.PlatformRequests.Add("Clipboard " + text);
                }
            });
        }
    }
}
