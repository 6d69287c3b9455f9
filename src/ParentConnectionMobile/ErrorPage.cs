/*
 * Builds the app's placeholder views: an error message with an optional retry button, a page
 * wrapping it, and a spinner shown while content loads.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A page holding an ErrorView.
    /// </summary>
    public class ErrorPage : ContentPage
    {
        public ErrorPage(string title, string message)
        {
            Title = title;
            Content = new ErrorView(message);
        }

        public ErrorPage(string title, Exception ex, string buttonText, Func<Task> retry)
        {
            Title = title;
            // Only the exception's message is shown. App passes its own main-page loader as retry,
            // so the button starts that load again.
            Content = new ErrorView(ex.Message, buttonText, retry);
        }
    }

    /// <summary>
    /// A message, with a button that runs retry when one is given.
    /// </summary>
    public class ErrorView : ContentView
    {
        public ErrorView(string message) : this(message, null, null)
        {
        }

        public ErrorView(Exception ex) : this(ex.Message, null, null)
        {
        }

        public ErrorView(string message, string buttonText, Func<Task> retry)
        {
            var layout = new StackLayout() { VerticalOptions = LayoutOptions.CenterAndExpand, Padding = new Thickness(20) };
            layout.Children.Add(new Label() { Text = message, HorizontalTextAlignment = TextAlignment.Center });
            // Without retry no button is added, whatever buttonText is.
            if (retry != null)
            {
                var button = new Button() { Text = buttonText };
                // The button stays enabled, so each click runs retry again, even while a previous
                // run is still going.
                button.Clicked += async (sender, e) => await retry();
                layout.Children.Add(button);
            }
            Content = layout;
        }
    }

    /// <summary>
    /// A running activity indicator.
    /// </summary>
    public class LoadingView : ContentView
    {
        public LoadingView()
        {
            Content = new ActivityIndicator() { IsRunning = true, VerticalOptions = LayoutOptions.CenterAndExpand };
        }
    }
}
