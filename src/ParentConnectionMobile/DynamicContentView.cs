using System;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile
{
	public class DynamicContentView : ContentView, IReceivesContext
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create("Source", typeof(string), typeof(DynamicContentView), null);
        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public static readonly BindableProperty OnContentLoadedScriptProperty =
            BindableProperty.Create("OnContentLoadedScript", typeof(string), typeof(DynamicContentView), null);
        public string OnContentLoadedScript
        {
            get { return (string)GetValue(OnContentLoadedScriptProperty); }
            set { SetValue(OnContentLoadedScriptProperty, value); }
        }

        private Context p_context = null;

        private bool contentLoaded = false;

        public DynamicContentView()
        {
            
        }

        public void SetContext(Context context)
        {

        }

        public async System.Threading.Tasks.Task SetContextAsync(Context context)
        {
            p_context = context;
            contentLoaded = false;
            await LoadContentAsync(context, Source);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == SourceProperty.PropertyName)
            {
                contentLoaded = false;
                LoadContent(p_context, Source);
            }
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

        private async void LoadContent(Context context, string source)
        {
            await LoadContentAsync(context, source);
        }

        private async System.Threading.Tasks.Task LoadContentAsync(Context context, string source)
        {
            if (context != null && !string.IsNullOrEmpty(source) && !contentLoaded)
            {
#if !DEBUG
                try
                {
#endif
                    Content = await PageUtilities.GetViewAsync(context, source);

                    contentLoaded = true;

                    RunScript(p_context, OnContentLoadedScript, this, null);
#if !DEBUG
                }
                catch (Exception ex)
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
