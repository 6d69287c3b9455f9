/*
 * Drives the whole app through its UI the way a user would. AppHarness starts the test servers and
 * hands the app their address and a fresh temporary files directory through environment variables,
 * then initializes Forms. Tests construct App on the main looper and pump that looper with Run
 * until the screen they wait for appears. Tree, Find, Pick, Login and Tap locate controls by
 * walking logical children and change them as taps and picks would, by setting Text, SelectedIndex
 * or SelectedItem. Calling Start again within a test models the next launch, which reads whatever
 * the earlier run saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Microsoft.AspNetCore.Builder;
using Telranix.Grades;
using Xamarin.Forms;
using Xunit;

namespace ParentConnectionMobile.Tests
{
    /// <summary>
    /// Runs the app as the phone does (Forms.Init, App on the main loop) against the stand-in servers,
    /// each test with a fresh platform store.
    /// </summary>
    public abstract class AppHarness : IAsyncLifetime
    {
        /// <summary>
        /// Set anew by each InitializeAsync; Root is the servers' base URL, and some tests stop
        /// Server early to make the backend unreachable.
        /// </summary>
        protected WebApplication Server;
        protected string Root;
        /// <summary>
        /// Directory handed to the app as ANDROID_FILES_DIR; it is created empty for each test and
        /// deleted with its contents afterwards, so saved accounts and preferences never carry into
        /// the next test.
        /// </summary>
        string p_files;

        public virtual async Task InitializeAsync()
        {
            (Server, Root) = await StandInServers.Servers.StartAsync();
            p_files = Directory.CreateTempSubdirectory("app-files-").FullName;
            // Environment variables are process-wide, so they must be set before any App is
            // created in the test; the URL is passed without its trailing slash.
            Environment.SetEnvironmentVariable("PARENTCONNECTION_API_URL", Root.TrimEnd('/'));
            Environment.SetEnvironmentVariable("ANDROID_FILES_DIR", p_files);
            // Runs after the environment is set and before Start builds any page.
            Forms.Init(Android.App.Application.Context, null);
        }

        public virtual async Task DisposeAsync()
        {
            await Server.StopAsync();
            Directory.Delete(p_files, true);
        }

        protected static Page Main => Application.Current?.MainPage;

        protected static void Run(Func<bool> condition, int seconds = 30)
        {
            // Pumping the main looper is what lets work posted to it run; the test fails with
            // "timed out" if condition is still false after the given seconds (default 30).
            Assert.True(Looper.MainLooper.RunUntil(condition, TimeSpan.FromSeconds(seconds)), "timed out");
        }

        /// <summary>Starts the app and waits for the page after the loading page.</summary>
        protected static Page Start()
        {
            App app = null;
            // App is created on the main loop, so app stays null until Run pumps the posted
            // action; the null check in the condition covers that gap.
            Looper.MainLooper.Post(() => app = new App());
            Run(() => app != null && app.MainPage is not ContentPage { Content: LoadingView });
            return app.MainPage;
        }

        /// <summary>
        /// Lazy depth-first pre-order walk: the element itself, then each logical child's subtree
        /// in order, so Find returns the match nearest the top and earliest among siblings.
        /// </summary>
        protected static IEnumerable<Element> Tree(Element element)
        {
            yield return element;
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                foreach (Element e in Tree(child))
                {
                    yield return e;
                }
            }
        }

        protected static T Find<T>(Element root, Func<T, bool> match = null) where T : Element
        {
            // Returns null when nothing matches; a null match accepts the first T of any kind.
            return Tree(root).OfType<T>().FirstOrDefault(e => match == null || match(e));
        }

        protected static bool Shows(Element root, string text)
        {
            // Only Labels count, and the text must match exactly.
            return Tree(root).OfType<Label>().Any(l => l.Text == text);
        }

        /// <summary>Fills in the login view on the current page as a user does and taps Log In.</summary>
        protected static void Login(string district, string loginType, string username, string password, string school = null)
        {
            LoginView view = Find<LoginView>(Main);
            Pick(view, "District", district);
            Pick(view, "Login as", loginType);
            // The wait follows the district and login type picks; the school, username and
            // password are set only once Log In is enabled.
            Run(() => Find<Button>(view, b => b.Text == "Log In").IsEnabled);
            if (school != null)
            {
                Pick(view, "School", school);
            }
            // The username box is the first non-password Entry in tree order, the password box the
            // first password Entry.
            Find<Entry>(view, e => !e.IsPassword).Text = username;
            Find<Entry>(view, e => e.IsPassword).Text = password;
            Find<Button>(view, b => b.Text == "Log In").SendClicked();
        }

        static void Pick(Element view, string title, string item)
        {
            Picker picker = Find<Picker>(view, p => p.Title == title);
            // ItemsSource must hold strings; a missing item fails the test with that item as the
            // message.
            int index = picker.ItemsSource.Cast<string>().ToList().IndexOf(item);
            Assert.True(index > -1, item);
            picker.SelectedIndex = index;
        }

        /// <summary>The students page once it is the main page, with the names its menu lists.</summary>
        protected static StudentMasterDetailPage StudentsPage(out List<string> menu)
        {
            Run(() => Main is StudentMasterDetailPage);
            var page = (StudentMasterDetailPage)Main;
            // Menu texts in list order, e.g. the account's student names followed by "Add
            // Account".
            menu = Find<ListView>(page.Master).ItemsSource.Cast<StudentMasterDetailPage.MenuItem>().Select(i => i.Text).ToList();
            return page;
        }

        protected static void Tap(ListView list, Func<object, bool> match)
        {
            // Grouped lists are flattened one level, each item that is an IEnumerable<object>
            // standing for its members, so flat and grouped lists both work; First throws when
            // nothing matches, and setting SelectedItem is how the tap reaches the list.
            list.SelectedItem = list.ItemsSource.Cast<object>().SelectMany(i => i as IEnumerable<object> ?? new[] { i }).First(match);
        }
    }

    /// <summary>Start, login, saved accounts, the student menu.</summary>
    public class AppStartTests : AppHarness
    {
        [Fact]
        public void FirstStartShowsLoginWithTheBackendsDistricts()
        {
            Page page = Start();
            // With no saved account the first page is the logo navigation page holding the login
            // view, and districts appear in the backend's order.
            Assert.IsType<LogoNavigationPage>(page);
            Picker districts = Find<Picker>(Find<LoginView>(page), p => p.Title == "District");
            Assert.Equal(new[] { "Lakeview ISD", "Riverbend ISD" }, districts.ItemsSource.Cast<string>());
        }

        /// <summary>
        /// Each case gives district, login type, username, password, school (needed only for the
        /// student login) and the expected student names joined by '|'.
        /// </summary>
        [Theory]
        [InlineData("Lakeview ISD", "Parent", "pdoe", "Maple#12", null, "Doe, John|Doe, Jane")]
        [InlineData("Lakeview ISD", "Student", "100003", "Birch#56", "Lakeview High School", "Roe, Sam")]
        [InlineData("Riverbend ISD", "Parent", "pgray", "Aspen#78", null, "GRAY, EMMA|GRAY, LIAM")]
        public void LoginShowsTheAccountsStudentsAndANextStartOpensThem(string district, string type, string user, string password, string school, string students)
        {
            Start();
            Login(district, type, user, password, school);
            StudentsPage(out var menu);
            // The menu lists the students in portal order and ends with "Add Account".
            Assert.Equal(students.Split('|').Append("Add Account"), menu);
            // The second launch finds the saved account and opens the students page directly
            // instead of the login page.
            Assert.IsType<StudentMasterDetailPage>(Start());
        }

        [Fact]
        public void WrongPasswordShowsThePortalsMessageAndSavesNothing()
        {
            Start();
            Login("Lakeview ISD", "Parent", "pdoe", "wrong");
            Run(() => Shows(Main, "Invalid username or password."));
            // A second launch still starts at login, showing the rejected credentials were not
            // stored.
            Assert.IsType<LogoNavigationPage>(Start());
        }

        [Fact]
        public void RejectedSavedAccountIsRemovedAndTheNextTried()
        {
            Start();
            Login("Lakeview ISD", "Parent", "proe", "Cedar#34");
            StudentMasterDetailPage first = StudentsPage(out _);
            // A second account is added through the menu's "Add Account" item, which replaces the
            // main page with one holding a login view.
            Tap(Find<ListView>(first.Master), i => ((StudentMasterDetailPage.MenuItem)i).Text == "Add Account");
            Run(() => Find<LoginView>(Main) != null);
            Login("Lakeview ISD", "Parent", "pdoe", "Maple#12");
            // Main was already a students page, so the wait also requires a different page object.
            Run(() => Main != first && Main is StudentMasterDetailPage);

            // The portal now rejects pdoe's saved password: the next start drops it and opens proe.
            var districts = new Districts();
            // LoadCredentials takes the loaded districts, so they are fetched from the backend
            // first.
            districts.LoadDistrictsAsync(Config.GetAPIClient()).Wait();
            LoginCredentialsCollection saved = AccountUtilities.LoadCredentials(districts);
            // LastUserId holds the account used last, here the second login, and the collection is
            // indexed by it so only that account's password changes.
            saved[saved.IndexOf(UserPrefs.GetValue("LastUserId"))].Password = "changed";
            AccountUtilities.SaveCredentials(saved);
            Start();
            StudentsPage(out var menu);
            Assert.Equal(new[] { "Roe, Sam", "Add Account" }, menu);
            // Only the remaining account is still stored.
            Assert.Single(AccountUtilities.LoadCredentials(districts));
        }

        [Fact]
        public void EveryAccountRejectedShowsLogin()
        {
            Start();
            Login("Lakeview ISD", "Parent", "proe", "Cedar#34");
            StudentsPage(out _);
            var districts = new Districts();
            districts.LoadDistrictsAsync(Config.GetAPIClient()).Wait();
            LoginCredentialsCollection saved = AccountUtilities.LoadCredentials(districts);
            // With a single saved account, index 0 is that account.
            saved[0].Password = "changed";
            AccountUtilities.SaveCredentials(saved);
            Assert.IsType<LogoNavigationPage>(Start());
            Assert.NotNull(Find<LoginView>(Main));
        }

        [Fact]
        public void MenuSwitchesStudentsAndAccounts()
        {
            Start();
            Login("Lakeview ISD", "Parent", "pdoe", "Maple#12");
            StudentMasterDetailPage page = StudentsPage(out _);
            // After login the account's first student is the one shown.
            Assert.Equal("Doe, John", ((NavigationPage)page.Detail).RootPage.Title);
            Tap(Find<ListView>(page.Master), i => ((StudentMasterDetailPage.MenuItem)i).Text == "Doe, Jane");
            Assert.Equal("Doe, Jane", ((NavigationPage)page.Detail).RootPage.Title);

            Tap(Find<ListView>(page.Master), i => ((StudentMasterDetailPage.MenuItem)i).Text == "Add Account");
            Run(() => Find<LoginView>(Main) != null);
            Login("Lakeview ISD", "Parent", "proe", "Cedar#34");
            Run(() => Main != page && Main is StudentMasterDetailPage);
            StudentsPage(out var menu);
            // With two accounts, the other account appears by its username ahead of the current
            // account's students.
            Assert.Equal(new[] { "pdoe", "Roe, Sam", "Add Account" }, menu);

            page = (StudentMasterDetailPage)Main;
            Tap(Find<ListView>(page.Master), i => ((StudentMasterDetailPage.MenuItem)i).Text == "pdoe");
            Run(() => Main != page && Main is StudentMasterDetailPage);
            StudentsPage(out menu);
            // Tapping the other account's username switches to it: its two students come first and
            // the previous account becomes a username entry.
            Assert.Equal(new[] { "Doe, John", "Doe, Jane", "proe", "Add Account" }, menu);
        }
    }
}
