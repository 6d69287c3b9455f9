/*
 * Hosts the Xamarin.Forms app on Android. OnCreate sets the toolbar and tab layouts, initializes
 * Forms and the dialog library, and sends a push registration intent. It then publishes the
 * activity, its window and its action bar through the static AndroidWindow fields before loading
 * App. Back presses go through ShouldOverrideBackButton, which walks the current main page to
 * choose between the default handling and moving the whole task to the background. Permission
 * results are handed to the permissions plugin.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using ParentConnectionMobile.MobileUI;
using Xamarin.Forms.Platform.Android;
using Plugin.CurrentActivity;
using Acr.UserDialogs;

namespace ParentConnectionMobile.Android
{
    [Activity(Label = "Syvilio CISD", MainLauncher = false, ScreenOrientation = ScreenOrientation.Unspecified, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            // Passes the result on so the permissions plugin can complete the request it is
            // waiting on; the base implementation is not called here.
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public override void OnBackPressed()
        {
            // Any exception thrown while checking the page or handling the press is caught and
            // discarded.
            try
            {
                Xamarin.Forms.Page mainPage = Xamarin.Forms.Application.Current.MainPage;
                if ( ! ShouldOverrideBackButton(mainPage))
                {
                    base.OnBackPressed();
                }
                else
                {
                    // True means the user is on a root page, so the task is moved to the
                    // background without finishing the activity instead of closing it.
                    MoveTaskToBack(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when back has nowhere left to go inside the app. A master-detail page
        /// with its menu open gives false, so the default handling runs. With the menu closed, it
        /// recurses into a NavigationPage detail or gives true for any other detail. A
        /// NavigationPage gives true when no modal is shown and either its stack holds one page or
        /// its current page hides the back button. Example: a stack of two pages with a back button
        /// gives false, so base.OnBackPressed pops one page.
        /// </summary>
        private bool ShouldOverrideBackButton(Xamarin.Forms.Page page)
        {
            if (page != null)
            {
                if (page is Xamarin.Forms.MasterDetailPage)
                {
                    Xamarin.Forms.MasterDetailPage masterDetailPage = (Xamarin.Forms.MasterDetailPage)page;
                    if (masterDetailPage.IsPresented)
                    {
                        return false;
                    }
                    else
                    {
                        return masterDetailPage.Detail is Xamarin.Forms.NavigationPage ?
                            ShouldOverrideBackButton(masterDetailPage.Detail) :
                            true;
                    }
                }
                else if (page is Xamarin.Forms.NavigationPage)
                {
                    Xamarin.Forms.NavigationPage navigationPage = (Xamarin.Forms.NavigationPage)page;
                    if (navigationPage.Navigation.ModalStack.Count == 0)
                    {
                        if (navigationPage.Navigation.NavigationStack.Count == 1)
                        {
                            return true;
                        }
                        if (navigationPage.CurrentPage != null)
                        {
                            if (!Xamarin.Forms.NavigationPage.GetHasBackButton(navigationPage.CurrentPage))
                            {
                                return true;
                            }
                        }
                    }
                }
                // Open modal pages, deeper stacks whose current page shows a back button, and
                // every other page type fall through to false.
                return false;
            }
            return false;
        }

        protected override void OnCreate(Bundle bundle)
        {
            // Both layout resources are set before base.OnCreate, which builds the AppCompat
            // layout from them.
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;

            base.OnCreate(bundle);
            // Forms and UserDialogs are initialized with this activity before LoadApplication
            // creates App.
            global::Xamarin.Forms.Forms.Init(this, bundle);
            Acr.UserDialogs.UserDialogs.Init(this);

            // Needed to properly configure Push.
            try
            {
                // Asks the Google Services Framework package to register this app for C2DM push
                // with the given sender. The broadcast PendingIntent in the "app" extra identifies
                // the app. Any failure is ignored, so startup continues.
                global::Android.Content.Context context = this.BaseContext;
                string senderId = "YOUR_GCM_SENDER_ID";
                Intent registrationIntent = new Intent("com.google.android.c2dm.intent.REGISTER");
                registrationIntent.SetPackage("com.google.android.gsf");
                registrationIntent.PutExtra("app", PendingIntent.GetBroadcast(context, 0, new Intent(), 0));
                registrationIntent.PutExtra("sender", senderId);
                context.StartService(registrationIntent);
            }
            catch
            {
            }

            // These are assigned before LoadApplication, so the static references are already set
            // when App is constructed.
            AndroidWindow.MainActivity = this;
            AndroidWindow.MainWindow = this.Window;
            AndroidWindow.SupportActionBar = SupportActionBar;

			LoadApplication(new App());    // This is the call that loads a Xamarin.Forms App created in the portable code.
        }
    }

    /// <summary>
    /// Static access point to the host activity, its window and its action bar for code outside the
    /// activity.
    /// </summary>
    public static class AndroidWindow
    {
        public static Activity MainActivity;
        public static global::Android.Views.Window MainWindow;
        public static global::Android.Support.V7.App.ActionBar SupportActionBar;
        /// <summary>
        /// Prefers the activity tracked by the CurrentActivity plugin and falls back to the
        /// MainActivity set in OnCreate, which is null until OnCreate has run.
        /// </summary>
        public static Activity CurrentActivity => CrossCurrentActivity.Current.Activity ?? MainActivity;
    }
}
