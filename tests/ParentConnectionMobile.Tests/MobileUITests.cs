/*
 * Runs the Android app under xUnit. PhoneTest starts the app through its launcher intent, answers
 * alert and action-sheet prompts from a queue while recording them, and posts every UI action to
 * the main looper, then pumps the looper until a condition holds, failing after ten seconds.
 * MobileUITests builds on these to open form hrefs, tap elements and check page stacks, modals,
 * dynamic content refresh, script host features and the calendar grid.
 */
extern alias head;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using ParentConnectionMobile.MobileUI;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace ParentConnectionMobile.Tests
{
    /// <summary>
    /// The app on the stand-in platform against the stand-in backend: hrefs are opened as App opens a
    /// notification's LaunchUrl, and the main loop is pumped until the pages are shown.
    /// </summary>
    public abstract class PhoneTest : AppHarness
    {
        /// <summary>
        /// Content folder beside the test binaries; the news test edits a file under it and
        /// restores it afterwards.
        /// </summary>
        protected static readonly string Content = Path.Combine(AppContext.BaseDirectory, "content");
        /// <summary>
        /// Each alert is recorded as "Title: Message" and each sheet as "Sheet: " plus its buttons,
        /// for tests to inspect.
        /// </summary>
        protected readonly List<string> Alerts = new List<string>();
        /// <summary>
        /// Answers are taken in order: an alert accepts only when the next answer equals its Accept
        /// text, and an empty queue declines alerts and cancels sheets.
        /// </summary>
        protected readonly Queue<string> Answers = new Queue<string>();

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            Forms.PlatformRequests.Clear();
            // Subscribed before Launch, so a prompt raised while the app starts is answered at
            // once.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                Alerts.Add(alert.Title + ": " + alert.Message);
                // The answer is dequeued even when it does not match, so a mismatched answer is
                // still used up.
                alert.SetResult(Answers.Count > 0 && Answers.Dequeue() == alert.Accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) =>
            {
                Alerts.Add("Sheet: " + string.Join(", ", sheet.Buttons));
                sheet.SetResult(Answers.Count > 0 ? Answers.Dequeue() : sheet.Cancel);
            });
            Launch(null);
        }

        /// <summary>Starts the app from its launcher, as a tapped notification with its LaunchUrl does, and waits for the start page.</summary>
        protected static void Launch(string launchUrl)
        {
            // The current Application is kept so the wait recognizes the new instance; otherwise
            // the old one could satisfy it.
            Application before = Application.Current;
            var intent = new Android.Content.Intent(Android.App.Application.Context, typeof(head::ParentConnectionMobile.Android.splashscreen));
            intent.PutExtra("LaunchUrl", launchUrl);
            Android.App.Application.Context.StartActivity(intent);
            Until(() => Application.Current != before && Main is NavigationPage);
        }

        public override async Task DisposeAsync()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            await base.DisposeAsync();
        }

        /// <summary>
        /// The action is posted so it starts on the main looper; task stays null until the post
        /// runs, then the looper is pumped until completion, and GetResult rethrows any failure.
        /// </summary>
        protected static T Run<T>(Func<Task<T>> action)
        {
            Task<T> task = null;
            Looper.MainLooper.Post(() => task = action());
            Until(() => task != null && task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// RunUntil returning false on timeout turns a hang into a test failure after ten seconds.
        /// </summary>
        protected static void Until(Func<bool> condition) => Assert.True(Looper.MainLooper.RunUntil(condition, TimeSpan.FromSeconds(10)));

        /// <summary>Opens an href over the main page as App opens a notification's LaunchUrl.</summary>
        protected static Context Open(string href) => Run(() => App.OpenUrlAsync(Main, href));

        /// <summary>
        /// The last modal wins when it is a NavigationPage; a modal of any other type is passed
        /// over in favour of Main's current page.
        /// </summary>
        protected static Page Top => Main.Navigation.ModalStack.LastOrDefault() is NavigationPage modal ? modal.CurrentPage
            : Main is NavigationPage navigation ? navigation.CurrentPage : Main;

        /// <summary>
        /// Throws a cast exception when the top page is not a ContentPage.
        /// </summary>
        protected static View Shown => ((ContentPage)Top).Content;

        /// <summary>Taps a button, toolbar item or tappable view as the user would.</summary>
        protected static void Tap(object element)
        {
            // Waits for navigation to settle so a tap never lands mid-transition.
            Until(() => !MobileUI.Navigation.Navigating);
            Looper.MainLooper.Post(() =>
            {
                // Buttons are clicked, menu and toolbar items activated, and for any other view
                // every tap recognizer fires; anything else fails the View cast.
                if (element is Button button) button.SendClicked();
                else if (element is MenuItem item) ((IMenuItemController)item).Activate();
                else foreach (var tap in ((View)element).GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped((View)element);
            });
            // Runs only what is already queued, so effects that navigate are awaited with Until.
            Looper.MainLooper.RunPending();
        }
    }

    public class MobileUITests : PhoneTest
    {
        [Fact]
        public void FormPageShowsItsViewsRunsItsScriptsAndFollowsLinks()
        {
            Context home = Open("form:Forms/Start.xml");
            var page = Assert.IsType<ContentPage>(home.Page);
            Until(() => Top == page);
            Assert.Equal("Home", page.Title);
            var greeting = (Label)home.GetElementById("greeting");
            Assert.Equal("Welcome to " + new Navigator(home).appName, greeting.Text);
            Assert.Equal(Color.FromHex("#336699"), greeting.TextColor);
            Assert.Equal(20, greeting.FontSize);
            Assert.Equal("Open Sans", greeting.FontFamily);
            Assert.Equal(Color.FromHex("#336699"), ((NavigationPage)Main).BarBackgroundColor);
            Assert.Equal("Your name", ((Entry)home.GetElementById("name")).Placeholder);
            Assert.Equal("Calendar", Assert.Single(page.ToolbarItems).Text);
            // Lookups ignore case, and creating a second element whose id differs only in case
            // leaves the first one returned.
            object extra = home.CreateElement("Label", "extra");
            home.CreateElement("Label", "Extra");
            Assert.Same(extra, home.GetElementById("EXTRA"));

            Tap(home.GetElementById("stay"));
            // The tapped element runs a script that writes its result into a label while the page
            // stays on top.
            Until(() => ((Label)home.GetElementById("scriptResult")).Text == "stayed Stay here");
            Assert.Same(page, Top);

            Tap(home.GetElementById("aboutLink"));
            Until(() => Top.Title == "About");
        }

        [Fact]
        public void ModalOpensWithCloseAndRootReplacesTheMainPage()
        {
            Context home = Open("form:Forms/Home.xml");
            Tap(home.GetElementById("settingsLink"));
            Until(() => Main.Navigation.ModalStack.Count == 1 && Top is SettingsPage);
            Tap(Top.ToolbarItems.Single(item => item.Text == "Close"));
            Until(() => Main.Navigation.ModalStack.Count == 0);
            Tap(home.GetElementById("restartLink"));
            // The restart link replaces Main itself with a new root page rather than pushing onto
            // the stack.
            Until(() => Main is ExtendedNavigationPage root && root.CurrentPage.Title == "About");
        }

        [Fact]
        public void PopAndCloseHrefsAndJavascriptDoWhatTheySay()
        {
            Context home = Open("form:Forms/Home.xml");
            // Each href must close the modal that detailsLink opens, so the modal is reopened on
            // every pass.
            foreach (string close in new[] { "popModal", "closeModal" })
            {
                Tap(home.GetElementById("detailsLink"));
                Until(() => Main.Navigation.ModalStack.Count == 1 && Top.Title == "About");
                Tap(home.ChildContext.GetElementById(close));
                Until(() => Main.Navigation.ModalStack.Count == 0);
            }
            Tap(home.GetElementById("aboutLink"));
            Until(() => Top.Title == "About");
            Context about = home.ChildContext;
            Tap(about.GetElementById("deeper"));
            // ChildContext is null until the deeper page opens, hence the null-conditional.
            Until(() => Top == about.ChildContext?.Page);
            Context deeper = about.ChildContext;
            Tap(deeper.GetElementById("run"));
            // The script finishes inside Tap's pending run, so its text is checked without
            // waiting.
            Assert.Equal("ran a script", ((Label)deeper.GetElementById("message")).Text);
            Tap(deeper.GetElementById("back"));
            Until(() => Top == about.Page);
            Tap(about.GetElementById("top"));
            // The top link pops back to the root, leaving one page on the stack.
            Until(() => ((NavigationPage)Main).Navigation.NavigationStack.Count == 1);
        }

        [Fact]
        public void DynamicContentPageShowsItsSourceAndLaterChanges()
        {
            // The news view file is rewritten below and restored in finally so other tests see it
            // unchanged.
            string news = Path.Combine(Content, "Views", "News.xml"), original = File.ReadAllText(news);
            try
            {
                Context page = Open("form:Forms/News.xml");
                var dynamic = Assert.IsType<DynamicContentPage>(page.Page);
                // Waits for both children: a label, then a content view whose label is loaded
                // afterwards.
                Until(() => dynamic.Content is StackLayout layout && layout.Children.Count == 2 && ((ContentView)layout.Children[1]).Content is Label);
                Assert.Equal("School opens on Monday", ((Label)((StackLayout)dynamic.Content).Children[0]).Text);
                Assert.Equal("Sunny all week", ((Label)((ContentView)((StackLayout)dynamic.Content).Children[1]).Content).Text);
                var weather = (DynamicContentView)((StackLayout)dynamic.Content).Children[1];
                // Pointing the second view at the same source nests the whole news layout inside
                // it.
                Looper.MainLooper.Post(() => weather.Source = "Views/News.xml");
                Until(() => weather.Content is StackLayout);
                File.WriteAllText(news, original.Replace("School opens on Monday", "School closed for snow"));
                // Sleeps past the content's maximum age plus a margin so the edited file counts as
                // stale.
                System.Threading.Thread.Sleep(StandInServers.Servers.ContentMaxAge * 1000 + 300);
                Looper.MainLooper.Post(() => dynamic.Orientation = PageOrientation.Portrait);
                // An orientation change alone does not reload the page, so the old text remains
                // after a second of pumping.
                Looper.MainLooper.RunUntil(() => false, TimeSpan.FromSeconds(1));
                Assert.Equal("School opens on Monday", ((Label)((StackLayout)dynamic.Content).Children[0]).Text);
                Open("form:Forms/About.xml");
                // Waits until the page has lost its renderer, showing it is really off screen.
                Until(() => Top.Title == "About" && Xamarin.Forms.Platform.Android.Platform.GetRenderer(dynamic) == null);
                Run(() => Main.Navigation.PopAsync());
                // Returning to the page reloads its source and shows the edited text.
                Until(() => dynamic.Content is StackLayout layout && ((Label)layout.Children[0]).Text == "School closed for snow");
            }
            finally
            {
                File.WriteAllText(news, original);
            }
        }

        [Fact]
        public void ScriptsReadNavigatorRunATimerAndLogToTheServer()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured through a synchronized writer so the script's log lines
            // can be searched.
            Console.SetOut(TextWriter.Synchronized(output));
            // The device location is read from this variable and cleared in finally.
            Environment.SetEnvironmentVariable("DEVICE_LOCATION", "29.76,-95.37");
            try
            {
                Context page = Open("form:Forms/Script.xml");
                Until(() => ((Label)page.GetElementById("ticks")).Text == "3" && ((Label)page.GetElementById("location")).Text != null);
                Assert.Equal(Config.GetAPIClient().UserAgent, ((Label)page.GetElementById("agent")).Text);
                Assert.Equal(new XLabs.Platform.Services.Network().IsReachable() ? "online" : "offline", ((Label)page.GetElementById("online")).Text);
                Assert.Equal("29.76,-95.37", ((Label)page.GetElementById("location")).Text);
                Until(() => output.ToString().Contains(": timer stopped after 3 ticks"));
                Assert.Contains(": device page opened on Android", output.ToString());
                // Pumping 100 ms more shows the timer stays stopped at three ticks.
                Looper.MainLooper.RunUntil(() => false, TimeSpan.FromMilliseconds(100));
                Assert.Equal("3", ((Label)page.GetElementById("ticks")).Text);
                // A second watch replaces the first, so each of the two starts reports once.
                Looper.MainLooper.Post(() => page.Scripting.ExecuteScript("var fixes = 0; function fix() { context.GetElementById('location').Text = String(++fixes); }"
                    + " navigator.geolocation.watchPosition(fix, fix); navigator.geolocation.watchPosition(fix, fix);"));
                Until(() => ((Label)page.GetElementById("location")).Text == "2");
                // Another 300 ms confirms no further position reports arrive after the two.
                Looper.MainLooper.RunUntil(() => false, TimeSpan.FromMilliseconds(300));
                Assert.Equal("2", ((Label)page.GetElementById("location")).Text);
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("DEVICE_LOCATION", null);
            }
        }

        [Fact]
        public void CalendarShowsThisMonth()
        {
            Context home = Open("form:Forms/Home.xml");
            Tap(home.Page.ToolbarItems[0]);
            Until(() => Top is CalendarPage);
            // The first seven grid children are skipped and the rest are read as day labels; a
            // non-label there would fail the cast.
            var days = ((Grid)((CalendarPage)Top).Content).Children.Skip(7).Cast<Label>().ToList();
            DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Columns follow DayOfWeek with Sunday as zero: if the 1st falls on a Wednesday, its
            // label sits in column 3.
            var one = days.First(day => day.Text == "1" && Grid.GetRow(day) > 0 && Grid.GetColumn(day) == (int)first.DayOfWeek);
            Assert.Equal(1, Grid.GetRow(one));
            // The month's last day, from 28 to 31, must also appear.
            Assert.Contains(days, day => day.Text == DateTime.DaysInMonth(first.Year, first.Month).ToString());
        }
    }
}
