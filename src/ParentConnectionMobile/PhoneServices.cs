using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Opens URLs and other apps through the platform (Device.OpenUri). Whether some app on the
    /// phone takes a URL is asked of the platform with the "CanOpenUri" message, which it answers
    /// by adding true to the list sent along.
    /// </summary>
    public class Launcher
    {
        public bool CanOpenURL(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || Application.Current == null)
            {
                return false;
            }
            List<bool> answers = new List<bool>();
            MessagingCenter.Send(Application.Current, "CanOpenUri", Tuple.Create(uri, answers));
            return answers.Contains(true);
        }

        public void OpenURL(string url)
        {
            Device.OpenUri(new Uri(url));
        }

        public bool CanOpenAppId(string appId)
        {
            return CanOpenURL(StoreUrl(appId));
        }

        /// <summary>
        /// Opens the app's page in the phone's store.
        /// </summary>
        public void OpenAppId(string appId)
        {
            OpenURL(StoreUrl(appId));
        }

        static string StoreUrl(string appId)
        {
            return "market://details?id=" + Uri.EscapeDataString(appId);
        }
    }

    /// <summary>
    /// Mail, text messages and calls, handed to the phone's own apps by URL (mail's addresses go in
    /// "to=", since a URI takes only one before its "?").
    /// </summary>
    public class Messaging
    {
        Launcher p_launcher = new Launcher();

        public bool CanSendEmail()
        {
            return p_launcher.CanOpenURL("mailto:");
        }

        public void SendEmail(Page page, string[] to, string subject, string body, bool isHtml, bool animated)
        {
            p_launcher.OpenURL("mailto:?to=" + String.Join(",", to) + "&subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(body ?? ""));
        }

        public bool CanSendText()
        {
            return p_launcher.CanOpenURL("sms:");
        }

        public void SendText(Page page, string[] to, string body, bool animated)
        {
            p_launcher.OpenURL("sms:" + String.Join(",", to) + "?body=" + Uri.EscapeDataString(body ?? ""));
        }

        public bool CanMakeCall()
        {
            return p_launcher.CanOpenURL("tel:");
        }

        public void MakeCall(string phoneNumber)
        {
            p_launcher.OpenURL("tel:" + phoneNumber);
        }
    }

    /// <summary>
    /// The phone's clipboard; text goes to the platform with the "SetClipboardText" message.
    /// </summary>
    public class Pasteboard
    {
        public bool CanSetText()
        {
            return Application.Current != null;
        }

        public void SetText(string text)
        {
            MessagingCenter.Send(Application.Current, "SetClipboardText", text);
        }
    }

    public static class PhoneNumberUtility
    {
        /// <summary>
        /// A US number in its usual form: (555) 123-4567, 1 (555) 123-4567 or 123-4567; other
        /// numbers stay as they are.
        /// </summary>
        public static string FriendlyFormat(string phoneNumber)
        {
            string digits = new string(Array.FindAll((phoneNumber ?? "").ToCharArray(), Char.IsDigit));
            switch (digits.Length)
            {
                case 7:
                    return digits.Substring(0, 3) + "-" + digits.Substring(3);
                case 10:
                    return "(" + digits.Substring(0, 3) + ") " + digits.Substring(3, 3) + "-" + digits.Substring(6);
                case 11:
                    return digits[0] == '1' ? "1 " + FriendlyFormat(digits.Substring(1)) : phoneNumber;
                default:
                    return phoneNumber;
            }
        }
    }
}
