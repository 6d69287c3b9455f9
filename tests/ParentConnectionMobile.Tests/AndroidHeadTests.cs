/*
 * Runs the Android head assembly, aliased as head, the way the phone runs it, using Run, Login,
 * Find, Main, Root and Platform from AppHarness. Most tests start with Launch. They then post UI
 * actions to the main looper with Post and poll with Run until the expected page, activity state
 * or notification appears. Push messages are injected as broadcasts. The print adapter is driven
 * directly through the two callback classes, which record results for assertions. The last test
 * pushes a page of custom controls and checks orientation, typeface, click handling and the
 * drawing operations recorded by Platform.Frame.
 */
extern alias head;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Print;
using Android.Widget;
using head::ParentConnectionMobile.Android;
using ParentConnectionMobile.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Activity = Android.App.Activity;
using AApplication = Android.App.Application;
using Notification = Android.App.Notification;
using NotificationManager = Android.App.NotificationManager;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace ParentConnectionMobile.Tests
{
    /// <summary>The Android head run on the platform stand-in, as the phone runs it.</summary>
    public class AndroidHeadTests : AppHarness
    {
        static NotificationManager Notifications => (NotificationManager)AApplication.Context.GetSystemService(Context.NotificationService);

        /// <summary>Starts the launcher activity as the phone does and waits until the app's first page is on screen.</summary>
        static MainActivity Launch()
        {
            var old = Xamarin.Forms.Application.Current;
            // The launcher is found by its MainLauncher attribute instead of by name. Single
            // throws if no activity, or more than one, is marked.
            Type launcher = typeof(MainActivity).Assembly.GetTypes().Single(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
            AApplication.Context.StartActivity(new Intent(AApplication.Context, launcher));
            // Each launch creates a new Application.Current. The wait also requires the main page
            // to be something other than a ContentPage holding LoadingView, and to have a
            // renderer, before the test touches it.
            Run(() => Xamarin.Forms.Application.Current != old && Main is not ContentPage { Content: LoadingView } && Platform.GetRenderer(Main) != null);
            // The launcher may hand off to another activity. The cast assumes the most recently
            // started running activity is MainActivity.
            return (MainActivity)Activity.Running.Last();
        }

        /// <summary>
        /// Page and activity calls go through the main looper so they run on the UI thread. Callers
        /// follow them with Run to wait for the effect.
        /// </summary>
        static void Post(Action action) => Looper.MainLooper.Post(action);

        static void Broadcast(string action, params string[] extras)
        {
            var intent = new Intent(action);
            // Extras are taken as key, value pairs. An odd count indexes past the end of the array
            // and throws.
            for (int i = 0; i < extras.Length; i += 2)
            {
                intent.PutExtra(extras[i], extras[i + 1]);
            }
            AApplication.Context.SendBroadcast(intent);
        }

        [Fact]
        public void LauncherStartsTheAppOnTheLoginPageThenGradesAfterLogin()
        {
            MainActivity activity = Launch();
            // The splash activity must have finished by the time the first page shows.
            Assert.DoesNotContain(Activity.Running, a => a is splashscreen);
            Assert.IsType<App>(Xamarin.Forms.Application.Current);
            Assert.NotNull(Find<LoginView>(Main));
            var toolbar = activity.FindViewById<Toolbar>(Resource.Id.toolbar);
            Assert.Equal("E-notes for Syvilio CISD", ((TextView)toolbar.GetChildAt(0)).Text);

            Login("Lakeview ISD", "Parent", "pdoe", "Maple#12");
            Run(() => Main is StudentMasterDetailPage && Platform.Shown(Main).OfType<Label>().Any(l => l.Text == "Algebra I"));
        }

        [Fact]
        public void BackAtARootSendsTheAppToTheBackgroundElsewherePops()
        {
            MainActivity activity = Launch();
            var navigation = (NavigationPage)Main;
            Post(() => navigation.PushAsync(new ContentPage { Title = "Pushed" }));
            Run(() => navigation.Navigation.NavigationStack.Count == 2);
            // The first back press pops the pushed page. At the root, the second press moves the
            // task to the background instead of popping or finishing the activity.
            Post(activity.OnBackPressed);
            Run(() => navigation.Navigation.NavigationStack.Count == 1);
            Assert.False(Activity.TaskInBackground);

            Post(activity.OnBackPressed);
            Run(() => Activity.TaskInBackground);
            Assert.Single(navigation.Navigation.NavigationStack);
            Assert.Contains(activity, Activity.Running);
        }

        [Fact]
        public void PushedPageWithoutBackButtonCountsAsARoot()
        {
            MainActivity activity = Launch();
            var navigation = (NavigationPage)Main;
            var page = new ContentPage();
            // With no back button, this pushed page is treated as a root, so back backgrounds the
            // app and leaves the page current.
            NavigationPage.SetHasBackButton(page, false);
            Post(() => navigation.PushAsync(page));
            Run(() => navigation.CurrentPage == page);
            Post(activity.OnBackPressed);
            Run(() => Activity.TaskInBackground);
            Assert.Same(page, navigation.CurrentPage);
        }

        [Fact]
        public void BackPopsTheDetailClosesAnOpenMenuAndLeavesAtTheDetailRoot()
        {
            MainActivity activity = Launch();
            Login("Lakeview ISD", "Parent", "proe", "Cedar#34");
            Run(() => Main is StudentMasterDetailPage);
            var page = (StudentMasterDetailPage)Main;
            var detail = (NavigationPage)page.Detail;
            var pushed = new ContentPage();
            Post(() => detail.PushAsync(pushed));
            Run(() => detail.CurrentPage == pushed);
            Post(activity.OnBackPressed);
            Run(() => detail.CurrentPage != pushed);
            Assert.False(Activity.TaskInBackground);

            Post(() => page.IsPresented = true);
            // The test waits for the menu to be rendered, so the next back press closes the open
            // menu.
            Run(() => Platform.GetRenderer(page.Master) != null);
            Post(activity.OnBackPressed);
            Run(() => !page.IsPresented);
            Assert.False(Activity.TaskInBackground);

            // With the menu closed and the detail at its root, back backgrounds the app.
            Post(activity.OnBackPressed);
            Run(() => Activity.TaskInBackground);
        }

        [Fact]
        public void StartRegistersForPushStoringTheTokenAndUnregistrationClearsIt()
        {
            Launch();
            Run(() => !string.IsNullOrEmpty(Config.NotificationToken));
            // An "unregistered" extra whose value is the app's package marks the registration as
            // removed, which clears the stored token.
            Broadcast("com.google.android.c2dm.intent.REGISTRATION", "unregistered", "com.parentconnection.mobile");
            Run(() => Config.NotificationToken == null);
        }

        [Fact]
        public void PushPostsANotificationWhoseIntentOpensTheAppOnItsPage()
        {
            Launch();
            // Notification 0 is cancelled first, so the ContainsKey(0) check only passes for the
            // notification this broadcast posts.
            Notifications.Cancel(0);
            Broadcast("com.google.android.c2dm.intent.RECEIVE", "title", "News", "Message", "Lunch is served", "launchurl", "form:Forms/Home.xml");
            Run(() => Notifications.ActiveNotifications.ContainsKey(0));
            Notification notification = Notifications.ActiveNotifications[0];
            Assert.Equal(("News", "Lunch is served", Resource.Drawable.icon), (notification.Title, notification.Text, notification.SmallIcon));

            var old = Xamarin.Forms.Application.Current;
            // Sending the content intent starts the app again: a new Application.Current opens the
            // launchurl form, whose page is titled Home.
            notification.ContentIntent.Send();
            Run(() => Xamarin.Forms.Application.Current != old && (Main as NavigationPage)?.CurrentPage.Title == "Home");
            Assert.IsType<MainActivity>(Activity.Running.Last());
        }

        [Fact]
        public void LaunchUrlOpensAsAModalOverAPageWithoutStack()
        {
            Launch();
            Login("Lakeview ISD", "Parent", "proe", "Cedar#34");
            Run(() => Main is StudentMasterDetailPage);
            Notifications.Cancel(0);
            Broadcast("com.google.android.c2dm.intent.RECEIVE", "message", "Calendar", "launchurl", "form:Forms/Home.xml");
            Run(() => Notifications.ActiveNotifications.ContainsKey(0));
            Notifications.ActiveNotifications[0].ContentIntent.Send();
            // While logged in, the main page is a StudentMasterDetailPage with no navigation stack
            // of its own. The launchurl page therefore arrives wrapped in a NavigationPage on the
            // modal stack.
            Run(() => Main is StudentMasterDetailPage && (Main.Navigation.ModalStack.LastOrDefault() as NavigationPage)?.CurrentPage.Title == "Home");
        }

        [Fact]
        public async Task PdfAdapterWritesTheBackendsPdfAsThePrintFrameworkCallsIt()
        {
            var adapter = new PdfPrintDocumentAdapter("Lunch menu", Root + "Documents/LunchMenu.pdf");
            var layout = new LayoutResult();
            var cancelled = new CancellationSignal();
            // A signal that is already cancelled makes OnLayout report cancellation and never call
            // OnLayoutFinished, so Info stays null.
            cancelled.Cancel();
            adapter.OnLayout(null, new PrintAttributes(), cancelled, layout, null);
            Assert.True(layout.Cancelled);
            Assert.Null(layout.Info);
            // The same LayoutResult is reused; Cancelled stays true from the first call, and only
            // Info is checked here.
            adapter.OnLayout(null, new PrintAttributes(), new CancellationSignal(), layout, null);
            Assert.Equal(("Lunch menu", PrintContentType.Document), (layout.Info.Name, layout.Info.ContentType));

            string path = Path.Combine(Directory.CreateTempSubdirectory("print-").FullName, "print.pdf");
            var write = new WriteResult();
            using (var destination = new ParcelFileDescriptor(path))
            {
                adapter.OnWrite(new[] { PageRange.AllPages }, destination, new CancellationSignal(), write);
                // OnWrite finishes asynchronously, so the test awaits the callback's task with a
                // 10 second timeout instead of reading the result at once.
                Assert.Equal(new[] { PageRange.AllPages }, await write.Pages.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            // The written file must match, byte for byte, the PDF file in the served content
            // folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "content", "Documents", "LunchMenu.pdf")), File.ReadAllBytes(path));
        }

        [Fact]
        public async Task PdfAdapterTellsTheFrameworkWhenThePdfCannotBeFetched()
        {
            var adapter = new PdfPrintDocumentAdapter("Lunch menu", Root + "Documents/Missing.pdf");
            string path = Path.Combine(Directory.CreateTempSubdirectory("print-").FullName, "print.pdf");
            var write = new WriteResult();
            using (var destination = new ParcelFileDescriptor(path))
            {
                adapter.OnWrite(new[] { PageRange.AllPages }, destination, new CancellationSignal(), write);
                // The failure message carries the HTTP status of the missing document.
                Assert.Contains("404", await write.Failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            // After a failure, the success callback is never called.
            Assert.False(write.Pages.Task.IsCompleted);
        }

        /// <summary>
        /// Records the layout callback's outcome in fields for the assertions.
        /// </summary>
        class LayoutResult : PrintDocumentAdapter.LayoutResultCallback
        {
            public PrintDocumentInfo Info;
            public bool Cancelled;

            public override void OnLayoutFinished(PrintDocumentInfo info, bool changed) => Info = info;

            public override void OnLayoutCancelled() => Cancelled = true;
        }

        /// <summary>
        /// TaskCompletionSource lets the test await callbacks that arrive on another thread. A
        /// second call of the same callback would throw from SetResult.
        /// </summary>
        class WriteResult : PrintDocumentAdapter.WriteResultCallback
        {
            public readonly TaskCompletionSource<PageRange[]> Pages = new TaskCompletionSource<PageRange[]>();

            public readonly TaskCompletionSource<string> Failed = new TaskCompletionSource<string>();

            public override void OnWriteFinished(PageRange[] pages) => Pages.SetResult(pages);

            public override void OnWriteFailed(string error) => Failed.SetResult(error);
        }

        [Fact]
        public void RenderersLockOrientationSetTheIconFontClickSegmentsTintAndDraw()
        {
            MainActivity activity = Launch();
            var icon = new FontAwesomeIcon { Text = "\uf015" };
            var segment = new SegmentedControls.Android.SegmentButton { Text = "Week" };
            int clicks = 0;
            segment.Clicked += (s, e) => clicks++;
            // The three bytes reappear in the recorded draw operation as "bitmap 3 bytes", with
            // the red tint applied in SrcAtop mode.
            var image = new TintImage { TintColor = Color.Red, Source = ImageSource.FromStream(() => new MemoryStream(new byte[] { 1, 2, 3 })) };
            var box = new RoundedBoxView { Color = Color.Blue, Stroke = Color.Lime, StrokeThickness = 2, CornerRadius = 5, HeightRequest = 40 };
            var page = new ExtendedContentPage { Orientation = PageOrientation.Landscape, Content = new StackLayout { Children = { icon, segment, image, box } } };
            var navigation = (NavigationPage)Main;
            navigation.BarTextColor = Color.Yellow;
            Post(() => navigation.PushAsync(page));
            // A recorded bitmap draw shows that the pushed page has been rendered and drawn.
            Run(() => Platform.Frame.Drawn.Any(d => d.StartsWith("bitmap")));

            Assert.Equal(ScreenOrientation.Landscape, activity.RequestedOrientation);
            Assert.Equal("FontAwesome", ((FontAwesomeIconRenderer)Platform.GetRenderer(icon)).Control.Typeface.FamilyName);
            ((SegmentButtonRenderer)Platform.GetRenderer(segment)).Control.PerformClick();
            Assert.Equal(1, clicks);
            Assert.Contains("bitmap 3 bytes #FFFF0000 SrcAtop", Platform.Frame.Drawn);
            // Both rectangles start at 2,2 and use CornerRadius 5 for both radii. The fill uses
            // Color (#FF0000FF), and the stroke uses Stroke (#FF00FF00) with width 2.
            Assert.Contains(Platform.Frame.Drawn, d => d.StartsWith("round rect 2,2,") && d.EndsWith("radius 5,5 #FF0000FF fill"));
            Assert.Contains(Platform.Frame.Drawn, d => d.StartsWith("round rect 2,2,") && d.EndsWith("radius 5,5 #FF00FF00 stroke 2"));
            // The toolbar's second child shows the page title, which takes the navigation page's
            // BarTextColor (yellow, #FFFFFF00).
            var title = (TextView)activity.FindViewById<Toolbar>(Resource.Id.toolbar).GetChildAt(1);
            Assert.Equal("#FFFFFF00", title.CurrentTextColor.ToString());

            Post(activity.OnBackPressed);
            // Popping the landscape page puts the activity's orientation back to Unspecified.
            Run(() => activity.RequestedOrientation == ScreenOrientation.Unspecified);
            Assert.Single(navigation.Navigation.NavigationStack);
        }
    }
}
