using System;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;
using System.Threading.Tasks;
namespace ParentConnectionMobile
{
    public class DynamicContentPage : ExtendedContentPage, IReceivesContext
    {
        public static readonly BindableProperty SourceProperty = 
            BindableProperty.Create("Source", typeof(string), typeof(DynamicContentPage), null);
        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public static readonly BindableProperty OnResumeScriptProperty =
            BindableProperty.Create("OnResumeScript", typeof(string), typeof(DynamicContentPage), null);
        public string OnResumeScript
        {
            get { return (string)GetValue(OnResumeScriptProperty); }
            set { SetValue(OnResumeScriptProperty, value); }
        }

        public static readonly BindableProperty OnSleepScriptProperty =
            BindableProperty.Create("OnSleepScript", typeof(string), typeof(DynamicContentPage), null);
        public string OnSleepScript
        {
            get { return (string)GetValue(OnSleepScriptProperty); }
            set { SetValue(OnSleepScriptProperty, value); }
        }

        public static readonly BindableProperty OnDisposeScriptProperty =
            BindableProperty.Create("OnDisposeScript", typeof(string), typeof(DynamicContentPage), null);
        public string OnDisposeScript
        {
            get { return (string)GetValue(OnDisposeScriptProperty); }
            set { SetValue(OnDisposeScriptProperty, value); }
        }

        public static readonly BindableProperty OnAppearingScriptProperty =
            BindableProperty.Create("OnAppearingScript", typeof(string), typeof(DynamicContentPage), null);
        public string OnAppearingScript
        {
            get { return (string)GetValue(OnAppearingScriptProperty); }
            set { SetValue(OnAppearingScriptProperty, value); }
        }

        public static readonly BindableProperty OnDisappearingScriptProperty =
            BindableProperty.Create("OnDisappearingScript", typeof(string), typeof(DynamicContentPage), null);
        public string OnDisappearingScript
        {
            get { return (string)GetValue(OnDisappearingScriptProperty); }
            set { SetValue(OnDisappearingScriptProperty, value); }
        }

        public static readonly BindableProperty OnContentLoadedScriptProperty =
            BindableProperty.Create("OnContentLoadedScript", typeof(string), typeof(DynamicContentPage), null);
        public string OnContentLoadedScript
        {
            get { return (string)GetValue(OnContentLoadedScriptProperty); }
            set { SetValue(OnContentLoadedScriptProperty, value); }
        }

        private Context p_context = null;

        private bool contentLoaded = false;
        private string currentCacheKey = null;

        public DynamicContentPage()
        {
            
        }

        public void SetContext(Context context)
        {

        }

        public async Task SetContextAsync(Context context)
        {
            p_context = context;

            var source = Source;
            if (!contentLoaded && !string.IsNullOrEmpty(source) && context != null)
            {
                await LoadContentAsync(context, source);
            }
        }

        public void OnResume()
        {
            OnShow();

            RunScript(p_context, OnResumeScript, this, null);
        }

        public void OnSleep()
        {
            OnHide();

            RunScript(p_context, OnSleepScript, this, null);
        }

        public void OnDispose()
        {
            RunScript(p_context, OnDisposeScript, this, null);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            OnShow();

            RunScript(p_context, OnAppearingScript, this, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            OnHide();

            RunScript(p_context, OnDisappearingScript, this, null);
        }

        private void OnShow()
        {
            var context = p_context;
            var source = Source;

            if (!contentLoaded && !string.IsNullOrEmpty(source) && context != null)
            {
                LoadContent(context, source);
            }
        }

        private void OnHide()
        {
            contentLoaded = false;
        }

        protected void RunScript(Context context, string script, object sender, object e)
        {
#if !DEBUG
            try
            {
#endif
                if (context != null && !string.IsNullOrEmpty(script))
                {
                    context.Scripting.ExecuteScript(script, sender, e);
                }
#if !DEBUG
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Script Error: " + ex.Message);
            }
#endif
        }


        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == DynamicContentView.SourceProperty.PropertyName)
            {
                LoadContent(p_context, Source);
            }
        }
        
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            base.LayoutChildren(x, y, width, height);
        }

        private async void LoadContent(Context context, string source)
        {
            await LoadContentAsync(context, source);
        }

        private async Task LoadContentAsync(Context context, string source)
        {
            if (context != null && !string.IsNullOrEmpty(source))
            {
#if !DEBUG
                try
                {
#endif
                    var response = await context.APIClient.GetAsync(source);
                    var cacheKey = response.CacheKey;

                    if (string.IsNullOrEmpty(cacheKey) || cacheKey != this.currentCacheKey)
                    {
                        this.currentCacheKey = response.CacheKey;
                        var view = await PageUtilities.GetViewAsync(context, response);
                        this.Content = view;
                        this.contentLoaded = true;

                        RunScript(p_context, OnContentLoadedScript, view, null);

                    }

                    this.contentLoaded = true;
#if !DEBUG
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine("Error: " + ex.Message);
                }
#endif
            }
            else
            {
                Content = null;
            }
        }

    }
}
