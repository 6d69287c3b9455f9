// Stand-in for the renderers of Xamarin.Forms.Platform.Android that the app's renderers derive from: each
// keeps its element, follows its property changes and holds the native view that shows it.
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AButton = Android.Widget.Button;
using AView = Android.Views.View;

[assembly: ExportRenderer(typeof(Page), typeof(PageRenderer))]
[assembly: ExportRenderer(typeof(FlyoutPage), typeof(FlyoutPageRenderer))]
[assembly: ExportRenderer(typeof(NavigationPage), typeof(Xamarin.Forms.Platform.Android.AppCompat.NavigationPageRenderer))]
[assembly: ExportRenderer(typeof(Label), typeof(LabelRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.Button), typeof(ButtonRenderer))]
[assembly: ExportRenderer(typeof(Image), typeof(ImageRenderer))]
[assembly: ExportRenderer(typeof(BoxView), typeof(BoxRenderer))]

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }

        AView View { get; }

        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self) =>
            new global::Android.Graphics.Color((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
    }

    public abstract class VisualElementRenderer<TElement> : ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        AView IVisualElementRenderer.View => this;

        /// <summary>
        /// Only hooks the element; unlike Xamarin.Forms, it creates no renderers for child elements
        /// and applies no layout, colours or gestures.
        /// </summary>
        public void SetElement(VisualElement element)
        {
            TElement old = Element;
            if (old != null)
            {
                old.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = (TElement)element;
            if (Element != null)
            {
                // The platform's mark that the element has a renderer, which Forms waits for before it measures or shows alerts.
                typeof(VisualElement).GetProperty("IsPlatformEnabled").SetValue(Element, true);
                Element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            RemoveAllViews();
            AddView(control);
        }
    }

    public class PageRenderer : VisualElementRenderer<Page>
    {
        public PageRenderer(Context context) : base(context)
        {
        }

        protected override void OnAttachedToWindow() => Element?.SendAppearing();

        protected override void OnDetachedFromWindow() => Element?.SendDisappearing();
    }

    /// <summary>Back closes the flyout while it is presented, as the drawer does.</summary>
    public class FlyoutPageRenderer : PageRenderer
    {
        public FlyoutPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            if (e.OldElement is FlyoutPage old)
            {
                old.BackButtonPressed -= OnBackButtonPressed;
            }
            if (e.NewElement is FlyoutPage page)
            {
                page.BackButtonPressed += OnBackButtonPressed;
            }
        }

        void OnBackButtonPressed(object sender, BackButtonPressedEventArgs e)
        {
            if (((FlyoutPage)sender).IsPresented)
            {
                ((FlyoutPage)sender).IsPresented = false;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Draws nothing; Android's BoxRenderer paints the BoxView's colour.
    /// </summary>
    public class BoxRenderer : VisualElementRenderer<BoxView>
    {
        public BoxRenderer(Context context) : base(context)
        {
        }
    }

    public class LabelRenderer : ViewRenderer<Label, TextView>
    {
        public LabelRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null)
            {
                SetNativeControl(new TextView(Context));
            }
            if (e.NewElement != null)
            {
                // Only the text is copied, formatted text as its ToString; font, colour and
                // alignment are not applied as they are on Android.
                Control.Text = Element.FormattedText?.ToString() ?? Element.Text;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Label.TextProperty.PropertyName || e.PropertyName == Label.FormattedTextProperty.PropertyName)
            {
                Control.Text = Element.FormattedText?.ToString() ?? Element.Text;
            }
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (Control == null)
            {
                var button = new AButton(Context) { Tag = this };
                button.SetOnClickListener(ClickListener.Instance);
                SetNativeControl(button);
            }
            if (e.NewElement != null)
            {
                // Only Text is copied; Android's renderer also applies font, colours and image.
                Control.Text = Element.Text;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Button.TextProperty.PropertyName)
            {
                Control.Text = Element.Text;
            }
        }

        class ClickListener : Java.Lang.Object, AView.IOnClickListener
        {
            public static readonly ClickListener Instance = new ClickListener();

            public void OnClick(AView v) => ((IButtonController)(v.Tag as ButtonRenderer)?.Element)?.SendClicked();
        }
    }

    public class ImageRenderer : ViewRenderer<Image, ImageView>
    {
        public ImageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            if (Control == null)
            {
                SetNativeControl(new ImageView(Context));
            }
            if (e.NewElement != null)
            {
                UpdateSource();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Image.SourceProperty.PropertyName)
            {
                UpdateSource();
            }
        }

        // Loads the source's bytes into the native view while IsLoading is set; a source that fails shows nothing.
        async void UpdateSource()
        {
            var image = Element;
            ((IImageController)image).SetIsLoading(true);
            Drawable drawable = null;
            // File sources are opened from Resources/drawable by their exact file name, where
            // Android looks up a drawable resource; any other source kind gives no stream and so
            // an empty image.
            try
            {
                using Stream stream = image.Source switch
                {
                    FileImageSource f => File.OpenRead(Path.Combine(System.AppContext.BaseDirectory, "Resources", "drawable", f.File)),
                    UriImageSource u => await Device.PlatformServices.GetStreamAsync(u.Uri, default),
                    StreamImageSource s => await s.Stream(default),
                    _ => null
                };
                if (stream != null)
                {
                    var bytes = new MemoryStream();
                    await stream.CopyToAsync(bytes);
                    drawable = new BitmapDrawable(bytes.ToArray());
                }
            }
            catch (System.Exception)
            {
            }
            if (image == Element)
            {
                Control.Drawable = drawable;
                ((IImageController)image).SetIsLoading(false);
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    /// <summary>Shows its current page's title, back button and toolbar items on the activity's toolbar at each layout.</summary>
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            var toolbar = (Context as FormsAppCompatActivity)?.Toolbar;
            Page page = Element?.CurrentPage;
            if (toolbar == null || page == null)
            {
                return;
            }
            toolbar.RemoveAllViews();
            if (Element.Navigation.NavigationStack.Count > 1 && NavigationPage.GetHasBackButton(page))
            {
                // This back button has no click listener, so clicking it does nothing; on Android
                // it pops the page.
                toolbar.AddView(new global::Android.Widget.ImageButton(Context));
            }
            toolbar.AddView(new TextView(Context) { Text = page.Title });
            var menu = new global::Android.Support.V7.Widget.ActionMenuView(Context);
            foreach (ToolbarItem item in page.ToolbarItems)
            {
                // Items get no click listener and ignore Order and icons; on Android they are menu
                // items that activate the ToolbarItem.
                menu.AddView(new global::Android.Support.V7.Widget.AppCompatTextView(Context) { Text = item.Text });
            }
            toolbar.AddView(menu);
        }
    }
}
