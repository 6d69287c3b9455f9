using System;
using System.IO;

using System.Threading.Tasks;

using Galmeza.WebAPIClient;

using Xamarin.Forms;

using ParentConnectionMobile.Models;

namespace ParentConnectionMobile.MobileUI
{
    public static class Navigation
    {
        /// <summary>
        /// Guard against a second tap while a tapped navigation is still running. It is not
        /// thread-safe and is meant for UI-thread taps.
        /// </summary>
        static bool p_navigating;

        /// <summary>
        /// Resolution order: the context's child client, then the context's client, then the given
        /// default, then the app configuration.
        /// </summary>
        public static APIClient GetChildAPIClient(Context context, APIClient defaultAPIClient)
        {
            APIClient childAPIClient = null;
            if (context != null)
            {
                if (context.ChildAPIClient != null)
                {
                    childAPIClient = context.ChildAPIClient;
                }
                else
                {
                    childAPIClient = context.APIClient;
                }
            }
            if (childAPIClient == null)
            {
                childAPIClient = defaultAPIClient;
            }
            if (childAPIClient == null)
            {
                childAPIClient = Config.GetAPIClient();
            }
            return childAPIClient;
        }

        private static T Coalesce<T>(params T[] items) where T : class
        {
            foreach (T item in items)
            {
                if (item != null)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> TapNavigateAsync(Context context, string href)
        {
            return await TapNavigateAsync(context, href, "", true);
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <param name="target">An option target to use, if the href "#target" is not specified.</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> TapNavigateAsync(Context context, string href, string target)
        {
            return await TapNavigateAsync(context, href, target, true);
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <param name="target">An option target to use, if the href "#target" is not specified.</param>
        /// <param name="animated">Animate page transitions or not</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> TapNavigateAsync(Context context, string href, string target, bool animated)
        {
            return await TapNavigateAsync(context, GetChildAPIClient(context, null), href, target, animated);
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <param name="target">An option target to use, if the href "#target" is not specified.</param>
        /// <param name="animated">Animate page transitions or not</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> TapNavigateAsync(Context context, APIClient apiClient, string href, string target, bool animated)
        {
            // A tap made while another navigation runs is ignored and the current context comes
            // back unchanged.
            if (!p_navigating)
            {
                p_navigating = true;
                var newContext = await NavigateAsync(context, apiClient, href, target, animated);
                // Also reset inside NavigateAsync. If NavigateAsync returns through its catch
                // blocks the flag is cleared only here.
                p_navigating = false;
                return newContext;
            }
            else
            {
                return context;
            }
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> NavigateAsync(Context context, string href)
        {
            return await NavigateAsync(context, href, "", true);
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <param name="target">An option target to use, if the href "#target" is not specified.</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> NavigateAsync(Context context, string href, string target)
        {
            return await NavigateAsync(context, href, target, true);
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <param name="target">An option target to use, if the href "#target" is not specified.</param>
        /// <param name="animated">Animate page transitions or not</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> NavigateAsync(Context context, string href, string target, bool animated)
        {
            return await NavigateAsync(context, GetChildAPIClient(context, null), href, target, animated);
        }

        /// <summary>
        /// Returns true if the native code is executing navigation, otherwise false
        /// </summary>
        public static bool Navigating
        {
            get
            {
                return p_navigating;
            }
            set
            {
                p_navigating = value;
            }
        }

        /// <summary>
        /// Determines how to handle an "href" protocol based web based UI ("pop:", "closemodal:", "browser:", and so forth), and navigates to the new page or location as appropriate
        /// </summary>
        /// <param name="context">The current navigation context.  This field is required for certain types of navigation.</param>
        /// <param name="apiClient">The API Client to use</param>
        /// <param name="href">The href as it appears in the native XML format.  For example: "pop:" to pop the current view from the page navigation stack.</param>
        /// <param name="target">An option target to use, if the href "#target" is not specified.</param>
        /// <param name="animated">Animate page transitions or not</param>
        /// <returns>A new context object, if a new context was created</returns>
        public static async Task<Context> NavigateAsync(Context context, APIClient apiClient, string href, string target, bool animated)
        {
            // Dispatches on the href protocol. Empty href, or any error, returns the original
            // context; the pop cases and clearcache return null.
            try
            {
                if (!String.IsNullOrEmpty(href))
                {
                    FormsUri uri = new FormsUri(href);
                    Context newContext = null;
                    switch (uri.Protocol)
                    {
                        case "pop:":
                            if (context != null && context.Page != null)
                            {
                                await context.Page.Navigation.PopAsync();
                            }
                            break;
                        case "popmodal:":
                            if (context != null && context.Page != null)
                            {
                                await context.Page.Navigation.PopModalAsync();
                            }
                            break;
                        case "poptoroot:":
                            if (context != null && context.Page != null)
                            {
                                await context.Page.Navigation.PopToRootAsync();
                            }
                            break;
                        case "form:":
                            newContext = await OpenFormAsync(context, apiClient, uri, target, animated);
                            break;
                        case "grid:":
                            newContext = await OpenPageAsync(new GridPage(), context, apiClient, uri, target, animated);
                            break;
                        case "grades:":
                            newContext = await OpenPageAsync(new BrandedGradePage(), context, apiClient, uri, target, animated);
                            break;
                        case "districtcode:":
                            newContext = await OpenPageAsync(new OrganizationCodePage(), context, apiClient, uri, target, animated);
                            break;
                        case "organizationlist:":
                            newContext = await OpenPageAsync(new OrganizationListPage(), context, apiClient, uri, target, animated);
                            break;
                        case "settings:":
                            newContext = await OpenPageAsync(new SettingsPage(), context, apiClient, uri, target, animated);
                            break;
                        case "map:":
                            newContext = await OpenPageAsync(new MapPage(), context, apiClient, uri, target, animated);
                            break;
                        // The protocol string for web links keeps the "//", so plain http and
                        // https links open in the in-app browser rather than an external one.
                        case "https://":
                        case "http://":
                        case "browser:":
                            newContext = await OpenPageAsync(new WebBrowser(), context, apiClient, uri, target, animated);
                            break;
                        case "nav:":
                            newContext = await OpenPageStackAsync(context, apiClient, uri, target);
                            break;
                        case "app:":
                            newContext = await OpenExternalAppAsync(context, apiClient, uri, target, animated);
                            break;
                        case "mailto:":
                            OpenEmail(context, uri, animated);
                            newContext = context;
                            break;
                        case "sms:":
                            SendTextMessage(context, uri, animated);
                            newContext = context;
                            break;
                        case "tel:":
                            MakePhoneCall(context, uri);
                            newContext = context;
                            break;
                        case "clearcache:":
                            if (context != null)
                            {
                                await ClearCacheAsync(context.Page);
                            }
                            else
                            {
                                ContentCache.ClearContentCache();
                            }
                            break;
                        case "closemodal:":
                            try
                            {
                                // No null check here; a missing context or page throws, is caught,
                                // and gives a null context.
                                await context.Page.Navigation.PopModalAsync(animated);
                                newContext = context.Parent;
                            }
                            catch
                            {
                                newContext = null;
                            }
                            break;
                        case "javascript:":
                            if (context != null)
                            {
                                // Runs the text after the protocol as script in the current page's
                                // engine.
                                context.Scripting.ExecuteScript(uri.PathAndQuery);
                            }
                            newContext = context;
                            break;
                        default:
                            // Any unrecognised protocol is offered to the platform to open, and
                            // the current context is kept.
                            Launcher launcher = new Launcher();
                            if (launcher.CanOpenURL(href))
                            {
                                launcher.OpenURL(href);
                            }
                            newContext = context;
                            break;
                    }
                    // Cleared here too, so direct callers of NavigateAsync also reset a flag set
                    // by a tap.
                    p_navigating = false;
                    return newContext;
                }
            }
            catch (Galmeza.WebAPIClient.APIClientConnectionException apiEx)
            {
                try
                {
                    if (apiEx != null)
                    {
                        // An unreachable server shows an error page on the current page; if even
                        // that push fails, the failure is swallowed.
                        await context.Page.Navigation.PushAsync(new ErrorPage("Error", "Could not connect to the server.  Please try again later."));
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Without a context the error is reported with no page to show it on.
                ErrorReporting.ReportError(apiClient, "Navigation error", context?.Page, ex);
            }
            return context;
        }

        /// <summary>
        /// Clears cache after alert
        /// </summary>
        public static async Task ClearCacheAsync(Page page)
        {
            if (page != null)
            {
                // Clearing the cache needs confirmation only when there is a page to ask on;
                // without one the cache is cleared at once.
                if (await page.DisplayAlert("Confirm", "Are you sure you want to clear the cache?", "Yes", "No"))
                {
                    page.IsBusy = true;
                    int fileRemovedCount = ContentCache.ClearContentCache();
                    page.IsBusy = false;
                    if (fileRemovedCount > 0)
                    {
                        await page.DisplayAlert("Finished", "Successfully deleted " + fileRemovedCount + " file(s).", "OK");
                    }
                    else
                    {
                        await page.DisplayAlert("Finished", "No files found in cache.", "OK");
                    }
                }
            }
            else
            {
                ContentCache.ClearContentCache();
            }
        }

        private static async Task<Context> OpenFormAsync(Context parentContext, APIClient apiClient, FormsUri uri, string target, bool animated)
        {
            Context newContext = new Context(uri, parentContext, apiClient, target);
            // The form's page is loaded from the server before it is pushed, so a load failure
            // leaves the navigation stack untouched.
            newContext.Page = await PageUtilities.GetPageAsync(newContext, uri.PathAndQuery);
            await PushPageAsync(parentContext, newContext, animated);
            return newContext;
        }

        public static async Task<Context> OpenPageAsync(Page page, Context parentContext, APIClient apiClient, FormsUri uri, string target, bool animated)
        {
            Context newContext = new Context(uri, parentContext, apiClient, target);
            newContext.Page = page;
            await PushPageAsync(parentContext, newContext, animated);
            return newContext;
        }

        public static async Task<Context> OpenPageStackAsync(Context parentContext, APIClient apiClient, FormsUri uri, string defaultTarget)
        {
            // The page stack definition is fetched from the server and then does its own
            // navigation.
            PageStack pageStack = await apiClient.GetObjectAsync<PageStack>(uri.PathAndQuery);
            return await pageStack.NavigateAsync(parentContext, apiClient, defaultTarget);
        }

        private static async Task PushPageAsync(Context parentContext, Context newContext, bool animated)
        {
            // Target "_root" takes precedence over Modal: the new page replaces the main page and
            // is wrapped in a navigation page so later pushes have a stack.
            bool openModal = newContext.Modal;
            bool openRoot = String.Equals(newContext.Target, "_root");
            Page newPage = newContext.Page;
            Page pushPage = newPage;
            if (openRoot == true)
            {
                if (newPage is NavigationPage)
                {
                    newContext.NavigationPage = (NavigationPage)newPage;
                }
                else
                {
                    ExtendedNavigationPage newNavigationPage = new ExtendedNavigationPage(newPage);
                    newContext.NavigationPage = newNavigationPage;
                    pushPage = newNavigationPage;
                }
                // The context is loaded before the page is shown, so the page appears already
                // filled.
                if (newPage is INavigationContextPage)
                {
                    await ((INavigationContextPage)newPage).LoadContextAsync(newContext);
                }
                App.ReplaceMainPage(pushPage);
            }
            else
            {
                // Modal pages get their own navigation page, because a modal cannot share the
                // parent's stack.
                if (openModal == true)
                {
                    if (newPage is NavigationPage)
                    {
                        newContext.NavigationPage = (NavigationPage)newPage;
                    }
                    else
                    {
                        ExtendedNavigationPage newNavigationPage = new ExtendedNavigationPage(newPage);
                        newContext.NavigationPage = newNavigationPage;
                        pushPage = newNavigationPage;
                    }
                    if (newPage is INavigationContextPage)
                    {
                        await ((INavigationContextPage)newPage).LoadContextAsync(newContext);
                        // Only INavigationContextPage modals get a Close button; other modal pages
                        // have to be dismissed some other way.
                        AddModalClose(newPage);
                    }
                }
                else
                {
                    if (parentContext == null)
                    {
                        // With no parent there is nothing to push onto, so the page gets a stack
                        // of its own and is never shown here.
                        newContext.NavigationPage = new ExtendedNavigationPage(newPage);
                    }
                    if (newPage is INavigationContextPage)
                    {
                        await ((INavigationContextPage)newPage).LoadContextAsync(newContext);
                    }
                }

                if (parentContext != null && parentContext.Page != null)
                {
                    if (openModal == true)
                    {
                        // The wrapper is pushed for a modal, but the bare page is pushed for a
                        // normal navigation.
                        await parentContext.Page.Navigation.PushModalAsync(pushPage, animated);
                    }
                    else
                    {
                        await parentContext.Page.Navigation.PushAsync(pushPage, animated);
                    }
                }
            }

        }

        private static async Task<Context> OpenExternalAppAsync(Context context, APIClient apiClient, FormsUri uri, string target, bool animated)
        {
            ExternalApp externalApp = await ExternalApp.Create(apiClient, uri.PathAndQuery);
            Launcher launcher = new Launcher();
            // Tried in order: the URL scheme, then the store or app id, then falling back to
            // navigating the app's URL in this app.
            if (!String.IsNullOrEmpty(externalApp.UrlScheme) && launcher.CanOpenURL(externalApp.UrlScheme))
            {
                launcher.OpenURL(externalApp.UrlScheme);            
            }
            else if (!String.IsNullOrEmpty(externalApp.AppId) && launcher.CanOpenAppId(externalApp.AppId))
            {
                launcher.OpenAppId(externalApp.AppId);
            }
            else if (!String.IsNullOrEmpty(externalApp.Url))
            {
                return await NavigateAsync(context, apiClient, externalApp.Url, target, animated);
            }
            return context;
        }

        /// <summary>
        /// Opens the email client if a client is available.  Ensure Info.plist has URL scheme for the client in order to use (for iOS).
        /// </summary>
        private static void OpenEmail(Context context, FormsUri uri, bool animated)
        {
            Messaging messaging = new Messaging();
            if (messaging.CanSendEmail())
            {
                // The path may list several addresses separated by ';'.
                messaging.SendEmail(context.Page, Galmeza.WebParsing.StringUtilities.TrimSplit(uri.Path, ";"), uri.QueryString["subject"], uri.QueryString["body"], false, animated);
            }
            else
            {
                // Without a mail client the user can only copy the address. If copying is also
                // unavailable, nothing is shown.
                ActionSheet actionSheet = new ActionSheet();
                System.Collections.Generic.List<string> buttons = new System.Collections.Generic.List<string>();
                Pasteboard emailPasteboard = new Pasteboard();
                var emailAddress = uri.Path;
                if (emailPasteboard.CanSetText())
                {
                    var copyEmailLabel = "Copy email address";
                    buttons.Add(copyEmailLabel);
                    actionSheet.DisplayActionSheet(context.Page, null, "Cancel", null, buttons.ToArray(),
                        (button, index) =>
                        {
                            if (button == copyEmailLabel)
                            {
                                emailPasteboard.SetText(emailAddress);
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Send SMS text message.  Ensure Info.plist has URL scheme for text messaging in order to use (for iOS).
        /// </summary>
        private static void SendTextMessage(Context context, FormsUri uri, bool animated)
        {
            Messaging messaging = new Messaging();
            if (messaging.CanSendText())
            {
                messaging.SendText(context.Page, Galmeza.WebParsing.StringUtilities.TrimSplit(uri.Path, ";"), uri.QueryString["body"], animated);
            }
        }

        /// <summary>
        /// Initiate phone call.  Ensure Info.plist has URL scheme for tel in order to use (for iOS).
        /// </summary>
        private static void MakePhoneCall(Context context, FormsUri uri)
        {
            ActionSheet actionSheet = new ActionSheet();
            System.Collections.Generic.List<string> buttons = new System.Collections.Generic.List<string>();
            Pasteboard pasteboard = new Pasteboard();
            Messaging messaging = new Messaging();
            var phoneNumber = uri.Path;
            var friendlyNumber = PhoneNumberUtility.FriendlyFormat(phoneNumber);
            var callLabel = "Call " + friendlyNumber;
            var copyLabel = "Copy phone number";

            if (messaging.CanMakeCall())
            {
                buttons.Add(callLabel);
            }
            if (pasteboard.CanSetText())
            {
                buttons.Add(copyLabel);
            }

            // The sheet is shown even with no buttons, in which case only Cancel is offered.
            actionSheet.DisplayActionSheet(context.Page, null, "Cancel", null, buttons.ToArray(),
                (button, index) =>
                {
                    if (button == callLabel)
                    {
                        // The raw number is dialled, but the friendly format is what gets copied.
                        messaging.MakeCall(phoneNumber);
                    }
                    else if (button == copyLabel)
                    {
                        pasteboard.SetText(friendlyNumber);
                    }
                }
            );
        }

        private static void AddModalClose(Page page)
        {
            // The returned task is not awaited, so an error while closing is not observed.
            ToolbarItem closeModal = new ToolbarItem("Close", null, () => { page.Navigation.PopModalAsync(); }, ToolbarItemOrder.Primary, 0);
            page.ToolbarItems.Add(closeModal); 
        }
    }
}
