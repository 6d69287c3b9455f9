/*
 * Tests a branded grades page reached through MobileUI.Navigation rather than through App startup.
 * InitializeAsync installs a bare Application whose MainPage is a NavigationPage over an empty
 * page, and records every alert raised through MessagingCenter so each test can assert none
 * appeared. Do posts an action to the main loop and runs what is pending, while Open starts
 * navigation there and pumps until the returned task completes. Helpers read the visible list
 * either as student groups or as settings rows, and Saved reads back the stored usernames to check
 * what persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Telranix.Grades;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace ParentConnectionMobile.Tests
{
    /// <summary>
    /// A grades: page opened through Navigation over a navigation page, against the stand-in
    /// backend and portals, on the stand-in platform's main loop.
    /// </summary>
    public class BrandedGradeTests : AppHarness
    {
        /// <summary>
        /// One "Title: Message" entry per alert raised during the test; each test ends by asserting
        /// it is empty.
        /// </summary>
        readonly List<string> alerts = new List<string>();
        NavigationPage main;

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // Subscribed per test instance and removed in DisposeAsync so the handler does not
            // outlive the test; SetResult(false) completes the alert as if dismissed, so code
            // awaiting it carries on.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => { alerts.Add(alert.Title + ": " + alert.Message); alert.SetResult(false); });
            // Replaces Application.Current on the main loop with a bare application; main is the
            // navigation page Open pushes onto and Top reads.
            Do(() => Application.Current = new Application { MainPage = main = new NavigationPage(new ContentPage()) });
        }

        public override async Task DisposeAsync()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            await base.DisposeAsync();
        }

        static void Do(Action action)
        {
            Looper.MainLooper.Post(action);
            // Running the pending work makes the posted action take effect before Do returns;
            // anything it starts asynchronously still needs Run to finish.
            Looper.MainLooper.RunPending();
        }

        Page Top => main.CurrentPage;

        MobileUI.Context Open(string href)
        {
            Task<MobileUI.Context> task = null;
            // The context carries the API client and uses main as both navigation page and page,
            // so the target is pushed onto main.
            Do(() => task = MobileUI.Navigation.NavigateAsync(new MobileUI.Context(null, null, Config.GetAPIClient(), "") { NavigationPage = main, Page = main }, href));
            Run(() => task.IsCompleted);
            // Run has already waited for completion, so Result does not block; a faulted
            // navigation throws here.
            return task.Result;
        }

        /// <summary>
        /// Only a visible ListView counts, since a page can also hold hidden lists.
        /// </summary>
        static ListView List(Page page) => Find<ListView>(page, l => l.IsVisible);

        /// <summary>
        /// Summarizes grouped students as "group: name, name; group: ..."; it is null while the
        /// visible list is not grouped by StudentGroup, which keeps Run conditions false until it
        /// is.
        /// </summary>
        static string Groups(BrandedGradePage page) => List(page)?.ItemsSource is IEnumerable<StudentGroup> groups
            ? string.Join("; ", groups.Select(g => g.Name + ": " + string.Join(", ", g.Select(s => s.Name)))) : null;

        /// <summary>The settings rows as their cells show them.</summary>
        static string Rows(Page page) => string.Join("; ", ((ITemplatedItemsView<Cell>)List(page)).TemplatedItems
            .Select(c => string.Join(" ", Tree(((ViewCell)c).View).OfType<Label>().Select(l => l.Text)).Trim()));

        static void Select(Page page, Func<object, bool> match)
        {
            ListView list = List(page);
            // Same selection as Tap in AppHarness, but performed on the main loop.
            Do(() => list.SelectedItem = list.ItemsSource.Cast<object>().SelectMany(i => i as IEnumerable<object> ?? new[] { i }).First(match));
        }

        static void Login(Page page, string user, string password)
        {
            LoginView view = Find<LoginView>(page, v => v.IsVisible);
            // The button is found once, then Run waits until the view enables it before the
            // entries are filled.
            Button logIn = Find<Button>(view, b => b.Text == "Log In");
            Run(() => logIn.IsEnabled);
            Find<Entry>(view, e => !e.IsPassword).Text = user;
            Find<Entry>(view, e => e.IsPassword).Text = password;
            Do(() => logIn.SendClicked());
        }

        static IEnumerable<string> Saved()
        {
            var districts = new Districts();
            // LoadCredentials needs the loaded districts, so they are fetched before the stored
            // usernames are read.
            districts.LoadDistrictsAsync(Config.GetAPIClient()).Wait();
            return AccountUtilities.LoadCredentials(districts).Select(c => c.Username);
        }

        [Fact]
        public void BrandedPageLogsInOpensStudentsAndManagesAccounts()
        {
            MobileUI.Context form = Open("form:Branded/Grades.xml");
            // The form's button with id "riverbend" opens the branded page, which first shows its
            // login view.
            Do(() => ((Button)form.GetElementById("riverbend")).SendClicked());
            Run(() => Top is BrandedGradePage p && Find<LoginView>(p, v => v.IsVisible) != null);
            var page = (BrandedGradePage)Top;
            Assert.Equal("Riverbend ISD Grades", page.Title);
            // The branding also sets the app-wide highlight colour.
            Assert.Equal("#E87722", AppStyle.HighlightColor);

            Login(page, "pgray", "Aspen#78");
            Run(() => Groups(page) == "Account: pgray: GRAY, EMMA, GRAY, LIAM");
            // Once logged in, the page retitles itself "Students" and groups students by account.
            Assert.Equal("Students", page.Title);
            Select(page, i => (i as StudentGroupItem)?.Name == "GRAY, LIAM");
            Run(() => Top is StudentPage s && s.Title == "GRAY, LIAM");
            Assert.Contains(((StudentPage)Top).Children, c => c is GradePage);
            // Pops the student page so the branded page is on top again.
            Do(() => main.PopAsync());

            // Activating the toolbar item stands for the tap that opens the settings page.
            Do(() => ((IMenuItemController)page.ToolbarItems.Single(t => t.Text == "Settings")).Activate());
            Run(() => Top is BrandedGradeSettingsPage);
            var settings = Top;
            Assert.Equal("Manage Account pgray; Add account", Rows(settings));
            Select(settings, i => ((ListViewItem)i)["Name"] == "Add account");
            Run(() => Top is LoginPage);
            Login(Top, "pking", "Willow#90");
            // Adding an account returns to the settings page, and the new account shows up there
            // and in the page's groups.
            Run(() => Top == settings && Rows(settings) == "Manage Account pgray; Manage Account pking; Add account");
            Run(() => Groups(page) == "Account: pgray: GRAY, EMMA, GRAY, LIAM; Account: pking: KING, NOAH");

            Select(settings, i => ((ListViewItem)i)["Value"] == "pking");
            Run(() => Top is UserPage);
            Assert.Equal("Username pking; District Riverbend ISD; Account type Parent", Rows(Top));
            Do(() => Find<Button>(Top, b => b.Text == "Sign Out").SendClicked());
            // Signing out removes the account from the settings rows, the groups and storage
            // alike.
            Run(() => Top == settings && Rows(settings) == "Manage Account pgray; Add account");
            Run(() => Groups(page) == "Account: pgray: GRAY, EMMA, GRAY, LIAM");
            Assert.Equal(new[] { "pgray" }, Saved());
            Assert.Empty(alerts);
        }

        [Fact]
        public void SavedAccountsLoadThroughTheTestDistrictAndARejectedOneIsDroppedWithoutAnError()
        {
            var districts = new Districts();
            districts.LoadDistrictsAsync(Config.GetAPIClient()).Wait();
            District riverbend = districts.Single(d => d.Id == "101912"), lakeview = districts.Single(d => d.Id == "057905");
            // pking's password has changed on the portal; the page rejects it while it still walks the accounts.
            var saved = new LoginCredentialsCollection() { Districts = districts };
            saved.Add(new LoginCredentials(riverbend, riverbend.Urls[0], "pking", "changed"));
            saved.Add(new LoginCredentials(lakeview, lakeview.Urls[0], "proe", "Cedar#34"));
            saved.Add(new LoginCredentials(riverbend, riverbend.Urls[0], "pgray", "Aspen#78"));
            // Stored before the page opens, so it starts from these three accounts, the first with
            // a password the portal rejects.
            Do(() => AccountUtilities.SaveCredentials(saved));

            // The test parameter names a second district whose saved account also loads on this
            // page.
            Open("grades:Branding/101912?test=057905");
            var page = Assert.IsType<BrandedGradePage>(Top);
            Run(() => Groups(page) == "Account: proe: Roe, Sam; Account: pgray: GRAY, EMMA, GRAY, LIAM");
            // The rejected account is deleted from storage and the others keep their order, all
            // without an alert.
            Assert.Equal(new[] { "proe", "pgray" }, Saved());
            Assert.Empty(alerts);
        }

        [Fact]
        public void AnOnlyRejectedAccountGivesTheLoginAndAnUnreachablePortalOffersToTryAgain()
        {
            var districts = new Districts();
            districts.LoadDistrictsAsync(Config.GetAPIClient()).Wait();
            District riverbend = districts.Single(d => d.Id == "101912");
            // The only saved account holds a password the portal rejects.
            Do(() => AccountUtilities.SaveCredentials(new LoginCredentialsCollection() { new LoginCredentials(riverbend, riverbend.Urls[0], "pking", "changed") }));

            Open("grades:Branding/101912");
            var page = (BrandedGradePage)Top;
            Run(() => Find<LoginView>(page, v => v.IsVisible) != null);
            // Dropping the rejected account leaves nothing stored, and the page falls back to its
            // login view.
            Assert.Empty(Saved());
            Login(page, "pgray", "Aspen#78");
            Run(() => Groups(page) == "Account: pgray: GRAY, EMMA, GRAY, LIAM");

            // The branding comes from the cache while the server, portal and all, is down.
            Server.StopAsync().Wait();
            Open("grades:Branding/101912");
            // The new page's content is an error view offering Try Again.
            Run(() => Top != page && ((ContentPage)Top).Content is ErrorView);
            Assert.NotNull(Find<Button>(Top, b => b.Text == "Try Again"));
        }
    }
}
