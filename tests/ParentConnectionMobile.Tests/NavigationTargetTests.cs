/*
 * Tests that each navigation target string, such as "grid:", "nav:", "app:", "mailto:" or
 * "clearcache:", opened through the shared Open helper, ends on the expected page, platform
 * request or alert. Tests set the schemes that count as installed through the DEVICE_APPS
 * environment variable and can queue answers for prompts in Answers ahead of the Open that asks.
 * They then read the outcome from Top, Main, Shown, Alerts and Forms.PlatformRequests. Until waits
 * on a condition where the result arrives asynchronously.
 */
using System;
using System.IO;
using System.Linq;
using Android.OS;
using ParentConnectionMobile.MobileUI;
using Xamarin.Forms;
using Xunit;

namespace ParentConnectionMobile.Tests
{
    public class NavigationTargetTests : PhoneTest
    {
        static void Apps(string schemes) => Environment.SetEnvironmentVariable("DEVICE_APPS", schemes);

        /// <summary>
        /// xUnit builds a new instance for each test, so clearing the process-wide variable here
        /// keeps one test's schemes out of the next.
        /// </summary>
        public NavigationTargetTests() => Apps(null);

        [Fact]
        public void GridShowsItsIconsOnGridViewPagesAndATapOpensTheHref()
        {
            Context menu = Open("grid:Grids/Main.json");
            var grid = Assert.IsType<GridPage>(menu.Page);
            // Waits until layout has given the grid a width and the carousel holds exactly as many
            // pages as GridViewPages reports for the same arguments, with 20 taken off the grid's
            // width and height.
            Until(() => grid.Width > 0 && grid.Content is PagedCarouselLayout carousel
                && carousel.Children.Count == new GridViewPages(14, 10, 10, grid.Width - 20, grid.Height - 20, 90, 110, 0, 0, 0, 2).Count);
            Assert.Equal("Menu", grid.Title);
            Assert.Equal("Settings", Assert.IsType<ExtendedToolbarItem>(Assert.Single(grid.ToolbarItems)).Text);
            var pages = ((PagedCarouselLayout)grid.Content).Children.Cast<ContentView>().Select(page => (StackLayout)page.Content).ToList();
            // The first page lays its icons out as two rows of three stacks, each stack holding an
            // image and a second, tappable child.
            var rows = pages[0].Children.Cast<StackLayout>().ToList();
            Assert.Equal(2, rows.Count);
            Assert.All(rows, row => Assert.Equal(3, row.Children.Count));
            var first = (StackLayout)rows[0].Children[0];
            // The icon's relative path resolves against Root, the same base the content files come
            // from.
            Assert.Equal(Root + "Images/icon.png", ((UriImageSource)((Image)first.Children[0]).Source).Uri.ToString());
            Tap(first.Children[1]);
            Until(() => Top.Title == "Home");
            // Pops Home so the next tap starts again from the grid.
            Run(() => Main.Navigation.PopAsync());
            Tap(((StackLayout)rows[1].Children[1]).Children[1]);
            // The fifth icon's href is a web link, so it opens inside the app's WebBrowser page
            // titled from the grid entry.
            Until(() => Top is WebBrowser web && ((UrlWebViewSource)((WebView)web.Content).Source).Url == "https://127.0.0.1/" && web.Title == "Web site");
        }

        [Fact]
        public void NavOpensTheStacksPagesInOrder()
        {
            Context last = Open("nav:Stacks/Welcome.json");
            // Skip(1) passes over the page already at the bottom of the stack, leaving exactly the
            // pages the nav file pushed, in file order.
            Assert.Equal(new[] { "Home", "About" }, Main.Navigation.NavigationStack.Skip(1).Select(page => page.Title));
            Assert.Same(Top, last.Page);
            // The returned context is the last page's, and its Parent chains back to the page
            // pushed before it.
            Assert.Equal("Home", last.Parent.Page.Title);
        }

        [Fact]
        public void AppOpensItsSchemeElseItsStoreIdElseItsUrlInTheApp()
        {
            Apps("sampleapp,market");
            Open("app:Apps/Sample.json");
            Apps("market");
            Open("app:Apps/Sample.json");
            // Two opens give exactly two requests: the app's own scheme while it is installed,
            // then the store link once only "market" remains.
            Assert.Equal(new[] { "OpenUri sampleapp://open", "OpenUri market://details?id=org.example.sample" }, Forms.PlatformRequests);
            Apps("https");
            Open("app:Apps/Sample.json");
            Until(() => Top.Title == "About");
            // With neither scheme installed the app's page opens in the app, and no third platform
            // request is made.
            Assert.Equal(2, Forms.PlatformRequests.Count);
        }

        [Fact]
        public void MailSmsAndCallAskThePlatformWithCopyFallbacks()
        {
            Apps("mailto,sms,tel");
            Open("mailto:a@example.org;b@example.org?subject=Hi%20there&body=See%20you");
            Open("sms:5551234567?body=Hello");
            Answers.Enqueue("Call (555) 123-4567");
            Open("tel:5551234567");
            Until(() => Forms.PlatformRequests.Count == 3);
            // The two mailto recipients joined by ';' become a to= list joined by ',' with an
            // empty path, and the subject and body keep their escapes.
            Assert.Equal(new[] { "OpenUri mailto:?to=a@example.org,b@example.org&subject=Hi%20there&body=See%20you", "OpenUri sms:5551234567?body=Hello", "OpenUri tel:5551234567" }, Forms.PlatformRequests);
            // The tel sheet offers the call, with the number in its friendly form, and a copy
            // choice; the queued answer picks the call.
            Assert.Equal("Sheet: Call (555) 123-4567, Copy phone number", Alerts.Single());

            // With only https installed, the mail and phone schemes are unavailable, so the queued
            // answers choose the copy fallbacks instead.
            Apps("https");
            Answers.Enqueue("Copy email address");
            Open("mailto:a@example.org");
            Answers.Enqueue("Copy phone number");
            Open("tel:5551234567");
            Until(() => Forms.PlatformRequests.Count == 5);
            // The copied phone number is the friendly form, not the raw digits.
            Assert.Equal(new[] { "Clipboard a@example.org", "Clipboard (555) 123-4567" }, Forms.PlatformRequests.Skip(3));
            Assert.Equal("Sheet: Copy phone number", Alerts.Last());

            // A tapped link that fails with no context to show it on still lets the next tap through.
            Run(() => MobileUI.Navigation.TapNavigateAsync(null, "tel:5551234567"));
            // The Navigating flag is cleared even after this failure, which is what lets a later
            // tap go through.
            Assert.False(MobileUI.Navigation.Navigating);
        }

        [Fact]
        public void ClearCacheAsksClearsAndReportsTheCount()
        {
            Open("form:Forms/Home.xml");
            int cached = Directory.GetFiles(ContentCache.CachePath, "*", SearchOption.AllDirectories).Length;
            // Opening one form fills the cache with at least two files, so deletion has something
            // to count.
            Assert.True(cached >= 2);
            Answers.Enqueue("No");
            Open("clearcache:");
            // Answering No leaves every cached file in place.
            Assert.Equal(cached, Directory.GetFiles(ContentCache.CachePath, "*", SearchOption.AllDirectories).Length);
            Answers.Enqueue("Yes");
            Open("clearcache:");
            // Three alerts: the two confirmation prompts and then the result.
            Until(() => Alerts.Count == 3);
            Assert.Equal("Finished: Successfully deleted " + cached + " file(s).", Alerts[2]);
            Assert.Empty(Directory.GetFiles(ContentCache.CachePath, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void BrowserMapAndSettingsOpenTheirPages()
        {
            // The url and title query values are unescaped before the browser page uses them.
            Open("browser:?url=https%3A%2F%2F127.0.0.1%2Fnews%3Fday%3D1&title=News");
            Until(() => Top is WebBrowser web && web.Title == "News" && ((UrlWebViewSource)((WebView)web.Content).Source).Url == "https://127.0.0.1/news?day=1");
            Open("http://127.0.0.1/a?title=x");
            // A plain http link opens in the browser with its whole query kept in the URL, not
            // read as a title.
            Until(() => Top is WebBrowser web && ((UrlWebViewSource)((WebView)web.Content).Source).Url == "http://127.0.0.1/a?title=x");
            Open("map:?q=100%20Main%20St");
            Until(() => Top is MapPage);
            // The map page opens and also hands a geo: query with 0,0 coordinates to the platform.
            Assert.Equal("OpenUri geo:0,0?q=100%20Main%20St", Forms.PlatformRequests.Single());
            Open("settings:");
            // With no organization chosen, the settings page's first label reads "none".
            Until(() => Top is SettingsPage settings && ((Label)((StackLayout)settings.Content).Children[0]).Text == "Organization: none");
        }

        [Fact]
        public void OrganizationCodeRefusesAnUnknownCodeAndOpensAKnownOnesDefaultPageAsRoot()
        {
            Page start = Main;
            Open("districtcode:");
            var entry = (Entry)((StackLayout)Shown).Children[0];
            var go = ((StackLayout)Shown).Children[1];
            entry.Text = "NOWHERE";
            Tap(go);
            Until(() => Alerts.Count == 1);
            Assert.Equal("Organization: No organization has that code.", Alerts[0]);
            // An unknown code keeps the same root page and stores no code.
            Assert.Same(start, Main);
            Assert.Null(UserPrefs.GetValue("OrganizationCode"));
            entry.Text = "NORTH";
            Tap(go);
            // A known code replaces the root with a navigation page on the organization's default
            // page and stores the code.
            Until(() => Main is ExtendedNavigationPage root && root.CurrentPage.Title == "North District");
            Assert.Equal("NORTH", UserPrefs.GetValue("OrganizationCode"));
        }

        [Fact]
        public void OrganizationListChoiceOpensItsDefaultPageAsRoot()
        {
            Open("organizationlist:Organizations.json");
            Until(() => Shown is ScrollView);
            var buttons = ((StackLayout)((ScrollView)Shown).Content).Children.Cast<Button>().ToList();
            Assert.Equal(new[] { "North District", "South District" }, buttons.Select(button => button.Text));
            Tap(buttons[1]);
            // Choosing the second button stores that organization's code and makes its default
            // page the root.
            Until(() => Main is ExtendedNavigationPage root && root.CurrentPage.Title == "South District");
            Assert.Equal("SOUTH", UserPrefs.GetValue("OrganizationCode"));
        }

        [Fact]
        public void OtherSchemesGoToThePlatformOnlyWhenSomeAppTakesThem()
        {
            Open("geo:29.76,-95.37");
            Open("zoom:meeting?id=1");
            // Only geo reaches the platform; the zoom link is dropped without a request or an
            // alert.
            Assert.Equal("OpenUri geo:29.76,-95.37", Forms.PlatformRequests.Single());
            Assert.Empty(Alerts);
        }

        /// <summary>
        /// Ten digits gain parentheses and a dash, eleven digits starting with 1 keep the 1 in
        /// front, seven digits get one dash, and eleven digits starting with any other digit come
        /// back unchanged.
        /// </summary>
        [Theory]
        [InlineData("555-123-4567", "(555) 123-4567")]
        [InlineData("15551234567", "1 (555) 123-4567")]
        [InlineData("1234567", "123-4567")]
        [InlineData("25551234567", "25551234567")]
        public void PhoneNumbersAreShownInTheirUsualForm(string number, string friendly) => Assert.Equal(friendly, PhoneNumberUtility.FriendlyFormat(number));
    }
}
