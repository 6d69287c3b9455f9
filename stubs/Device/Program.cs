// Stand-in for the phone: starts the app's launcher activity, runs the main loop, prints the screen as text whenever
// it changes (numbering what can be tapped or typed into), prints each URI the app opens and text it copies, and takes
// commands on standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

var phone = new Phone();
Platform.FrameDrawn += () => phone.Print(false);
Type launcher = Assembly.Load("ParentConnectionMobileAndroid").GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
Android.App.Application.Context.StartActivity(new Intent(Android.App.Application.Context, launcher));
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    {
        string command = line;
        Looper.MainLooper.Post(() => phone.Run(command));
    }
    Looper.MainLooper.Post(() => phone.Quit = true);
}) { IsBackground = true }.Start();
Looper.MainLooper.RunUntil(() => phone.Quit, TimeSpan.FromDays(3650));

class Phone
{
    const string Help = "commands: tap N, type N TEXT, pick N CHOICE, back, menu, push [ACTION] KEY=VALUE ..., notifications, open N, show, quit";
    readonly List<Action<string>> targets = new List<Action<string>>();
    string last;
    int requestsPrinted;

    public bool Quit { get; set; }

    static NotificationManager Notifications => (NotificationManager)Android.App.Application.Context.GetSystemService(Context.NotificationService);

    public void Print(bool always)
    {
        lock (Forms.PlatformRequests)
        {
            foreach (string[] request in Forms.PlatformRequests.Skip(requestsPrinted).Select(r => r.Split(' ', 2)))
            {
                Console.WriteLine($"(phone {(request[0] == "Clipboard" ? "copies" : "opens")} {request[1]})");
            }
            requestsPrinted = Forms.PlatformRequests.Count;
        }
        string screen = Screen();
        if (always || screen != last)
        {
            Console.WriteLine(screen);
            last = screen;
        }
    }

    public void Run(string line)
    {
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string arg = words.Length > 2 ? words[2] : "";
        int n = words.Length > 1 && int.TryParse(words[1], out int i) ? i : 0;
        switch (words.FirstOrDefault())
        {
            case "tap":
            case "type":
            case "pick":
                if (n < 1 || n > targets.Count)
                {
                    Console.WriteLine("no item " + n);
                    return;
                }
                targets[n - 1](arg);
                break;
            case "back":
                Activity.Running.LastOrDefault()?.OnBackPressed();
                break;
            case "menu":
                foreach (var flyout in Shown().OfType<FlyoutPage>().Take(1))
                {
                    flyout.IsPresented = !flyout.IsPresented;
                }
                break;
            case "push":
                var pairs = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
                bool named = pairs.Count > 0 && !pairs[0].Contains('=');
                // With no action word the message gets the action
                // com.google.android.c2dm.intent.RECEIVE, under which a phone's push service
                // delivers cloud messages. On a phone, only a sender holding the push service's
                // send permission can reach that receiver. Here the app's own context broadcasts
                // it.
                var message = new Intent(named ? pairs[0] : "com.google.android.c2dm.intent.RECEIVE");
                foreach (string pair in pairs.Skip(named ? 1 : 0))
                {
                    message.PutExtra(pair.Split('=', 2)[0], pair.Contains('=') ? pair.Split('=', 2)[1] : "");
                }
                Android.App.Application.Context.SendBroadcast(message);
                break;
            case "notifications":
                var showing = Notifications.ActiveNotifications;
                Console.WriteLine(showing.Count == 0 ? "(no notifications)" : string.Join("\n", showing.Select(p => $"[{p.Key}] {p.Value.Title}: {p.Value.Text}")));
                break;
            case "open":
                if (!Notifications.ActiveNotifications.TryGetValue(n, out var notification))
                {
                    Console.WriteLine("no notification " + n);
                    return;
                }
                if (notification.AutoCancel)
                {
                    Notifications.Cancel(n);
                }
                notification.ContentIntent?.Send();
                break;
            case "show":
                Print(true);
                break;
            default:
                Console.WriteLine(Help);
                break;
        }
    }

    static List<Element> Shown()
    {
        var app = Xamarin.Forms.Application.Current;
        return Platform.Shown(app?.NavigationProxy.ModalStack.LastOrDefault() ?? app?.MainPage).ToList();
    }

    string Screen()
    {
        targets.Clear();
        var activity = Activity.Running.LastOrDefault();
        if (activity == null || Activity.TaskInBackground)
        {
            return activity == null ? "(the app is closed)" : "(the app is in the background)";
        }
        var shown = Shown();
        var text = new StringBuilder("------------------------------\n");
        text.AppendLine("== " + shown.OfType<Page>().LastOrDefault()?.Title + " ==");
        foreach (var item in shown.OfType<Page>().SelectMany(p => p.ToolbarItems))
        {
            text.AppendLine(Target($"[toolbar] {item.Text}", _ => ((IMenuItemController)item).Activate()));
        }
        foreach (var element in shown.Where(e => !InViewCell(e)))
        {
            string line = Describe(element);
            if (!string.IsNullOrEmpty(line))
            {
                text.AppendLine(line);
            }
        }
        if (activity.RequestedOrientation != ScreenOrientation.Unspecified)
        {
            text.AppendLine("orientation: " + activity.RequestedOrientation);
        }
        switch (Platform.Dialogs.LastOrDefault())
        {
            case AlertArguments alert:
                text.AppendLine($"!! {alert.Title}: {alert.Message}");
                if (alert.Accept != null)
                {
                    text.AppendLine(Target(alert.Accept, _ => alert.SetResult(true)));
                }
                text.AppendLine(Target(alert.Cancel, _ => alert.SetResult(false)));
                break;
            case ActionSheetArguments sheet:
                text.AppendLine("!! " + sheet.Title);
                foreach (string button in sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel).Where(b => b != null))
                {
                    text.AppendLine(Target(button, _ => sheet.SetResult(button)));
                }
                break;
        }
        return text.ToString().TrimEnd();
    }

    static bool InViewCell(Element element) => element.Parent != null && (element.Parent is ViewCell || InViewCell(element.Parent));

    string Describe(Element element)
    {
        var tap = (element as Xamarin.Forms.View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
        Action<string> tapped = tap == null ? null : _ => tap.SendTapped((Xamarin.Forms.View)element);
        switch (element)
        {
            case Label label:
                string words = label.FormattedText?.ToString() ?? label.Text;
                return tapped != null ? Target(words, tapped) : words;
            case Button button:
                return Target($"({button.Text})", _ => (Platform.GetRenderer(button) is ButtonRenderer r ? r.Control : null)?.PerformClick());
            case Entry entry:
                return Target($"{entry.Placeholder}: [{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}]", s => entry.Text = s);
            case Editor editor:
                return Target($"{editor.Placeholder}: [{editor.Text}]", s => editor.Text = s);
            case Picker picker:
                return Target($"{picker.Title}: <{picker.SelectedItem ?? (picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "")}> of {string.Join(" | ", picker.Items)}",
                    s => picker.SelectedIndex = picker.Items.IndexOf(s));
            case Switch toggle:
                return Target("switch " + (toggle.IsToggled ? "on" : "off"), _ => toggle.IsToggled = !toggle.IsToggled);
            case WebView web:
                return "web: " + (web.Source as UrlWebViewSource)?.Url;
            case ListView list when list.IsPullToRefreshEnabled && ((IListViewController)list).RefreshAllowed:
                return Target("(pull to refresh)", _ => ((IListViewController)list).SendRefreshing());
            case ActivityIndicator busy:
                return busy.IsRunning ? "(loading...)" : null;
            case TabbedPage tabs:
                return string.Join("  ", tabs.Children.Select(p => Target((p == tabs.CurrentPage ? "*" : "") + p.Title, _ => tabs.CurrentPage = p)));
            case Cell cell:
                return Row(cell);
            default:
                return tapped != null ? Target("(tap)", tapped) : null;
        }
    }

    string Row(Cell cell)
    {
        string words = cell switch
        {
            TextCell c => c.Text + (string.IsNullOrEmpty(c.Detail) ? "" : " - " + c.Detail),
            SwitchCell c => $"{c.Text}: {(c.On ? "on" : "off")}",
            EntryCell c => $"{c.Label}: [{c.Text}]",
            ViewCell c => string.Join(" ", Platform.Shown(c.View).OfType<Label>().Select(l => l.FormattedText?.ToString() ?? l.Text)),
            _ => cell.ToString()
        };
        var list = cell.Parent as ListView;
        var items = (list as ITemplatedItemsView<Cell>)?.TemplatedItems;
        if (list != null && list.IsGroupingEnabled && Enumerable.Range(0, items.Count).Any(g => items.GetGroup(g).HeaderContent == cell))
        {
            return "-- " + words + " --";
        }
        return Target(words, s =>
        {
            if (cell is EntryCell entry)
            {
                entry.Text = s;
            }
            else if (list == null)
            {
                ((ITableViewController)cell.Parent).Model.RowSelected(cell);
            }
            else if (list.IsGroupingEnabled)
            {
                var at = items.GetGroupAndIndexOfItem(cell.BindingContext);
                list.NotifyRowTapped(at.Item1, at.Item2, cell);
            }
            else
            {
                list.NotifyRowTapped(items.IndexOf(cell), cell);
            }
        });
    }

    string Target(string words, Action<string> act)
    {
        targets.Add(act);
        return $"[{targets.Count}] {words}";
    }
}
