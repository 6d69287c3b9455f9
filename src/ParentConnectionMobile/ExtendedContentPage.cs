/*
 * A content page that adds an orientation value, status bar colour and style, and per-edge
 * safe-area padding to the base page. Status bar settings go to a lazily created StatusBar when
 * the page appears, and again when either property changes while it is shown, which p_appeared
 * tracks. SetPadding recomputes padding from the Display safe area in the constructor, after each
 * layout pass, and whenever one of the Use*SafeArea setters runs. Any exception thrown while
 * applying status bar settings or padding is caught and ignored.
 */
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    public class ExtendedContentPage : ContentPage, IPageOrientation
    {
        public static readonly BindableProperty OrientationProperty =
            BindableProperty.Create("Orientation", typeof(PageOrientation), typeof(ExtendedContentPage), PageOrientation.Any);
        public PageOrientation Orientation
        {
            get { return (PageOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static readonly BindableProperty StatusBarBackgroundColorProperty =
            BindableProperty.Create("StatusBarBackgroundColor", typeof(Color), typeof(ExtendedContentPage), Color.Default);
        public Color StatusBarBackgroundColor
        {
            get { return (Color)GetValue(StatusBarBackgroundColorProperty); }
            set { SetValue(StatusBarBackgroundColorProperty, value); }
        }

        public static readonly BindableProperty StatusBarStyleProperty =
            BindableProperty.Create("StatusBarStyle", typeof(StatusBarStyle), typeof(ExtendedContentPage), StatusBarStyle.Unknown);
        public StatusBarStyle StatusBarStyle
        {
            get { return (StatusBarStyle)GetValue(StatusBarStyleProperty); }
            set { SetValue(StatusBarStyleProperty, value); }
        }

        /// <summary>
        /// Created on first access to StatusBar and reused after that.
        /// </summary>
        private StatusBar p_statusBar = null;
        public StatusBar StatusBar
        {
            get
            {
                if (p_statusBar == null)
                {
                    p_statusBar = new StatusBar();
                }
                return p_statusBar;
            }
        }

        /// <summary>
        /// True from OnAppearing until OnDisappearing. While it is false, status bar property
        /// changes are not applied; OnAppearing applies the current values instead.
        /// </summary>
        private bool p_appeared = false;

        /// <summary>
        /// Supplies the safe-area insets that SetPadding reads.
        /// </summary>
        private Display display;
        public static readonly BindableProperty UseLeftSafeAreaProperty =
            BindableProperty.Create("UseLeftSafeArea", typeof(bool), typeof(ExtendedContentPage), false);
        public bool UseLeftSafeArea
        {
            get { return (bool)GetValue(UseLeftSafeAreaProperty); }
            // Bindings and styles set the value through SetValue and skip this setter. The
            // SetPadding call in LayoutChildren picks those changes up on the next layout.
            set
            {
                SetValue(UseLeftSafeAreaProperty, value);
                SetPadding();
            }
        }

        public static readonly BindableProperty UseTopSafeAreaProperty =
            BindableProperty.Create("UseTopSafeArea", typeof(bool), typeof(ExtendedContentPage), false);
        public bool UseTopSafeArea
        {
            get { return (bool)GetValue(UseTopSafeAreaProperty); }
            set
            {
                SetValue(UseTopSafeAreaProperty, value);
                SetPadding();
            }
        }

        public static readonly BindableProperty UseRightSafeAreaProperty =
            BindableProperty.Create("UseRightSafeArea", typeof(bool), typeof(ExtendedContentPage), false);
        public bool UseRightSafeArea
        {
            get { return (bool)GetValue(UseRightSafeAreaProperty); }
            set
            {
                SetValue(UseRightSafeAreaProperty, value);
                SetPadding();
            }
        }

        public static readonly BindableProperty UseBottomSafeAreaProperty =
            BindableProperty.Create("UseBottomSafeArea", typeof(bool), typeof(ExtendedContentPage), false);
        public bool UseBottomSafeArea
        {
            get { return (bool)GetValue(UseBottomSafeAreaProperty); }
            set
            {
                SetValue(UseBottomSafeAreaProperty, value);
                SetPadding();
            }
        }

        public ExtendedContentPage() : base()
        {
            // Assigned first because the UseBottomSafeArea setter below calls SetPadding, which
            // reads display.SafeArea.
            display = new Display();
            // Only the bottom edge uses the safe area by default; the other three edges default to
            // false.
            UseBottomSafeArea = true;
            SetPadding();
        }

        protected override void OnAppearing()
        {
            // Set before base.OnAppearing, so status bar changes made by Appearing handlers are
            // applied at once.
            p_appeared = true;

            base.OnAppearing();

            // Applied on each appearance, so values set while the page was hidden take effect.
            SetStatusBarBackgroundColor();
            SetStatusBarStyle();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            p_appeared = false;
        }

        protected override bool OnBackButtonPressed()
        {
            // With no back button shown, this returns true, which marks the press as handled so
            // the page is not popped; otherwise default handling applies.
            return NavigationPage.GetHasBackButton(this) ? base.OnBackButtonPressed() : true;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            
            if (p_appeared)
            {
                if (propertyName == StatusBarBackgroundColorProperty.PropertyName)
                {
                    SetStatusBarBackgroundColor();
                }
                else if (propertyName == StatusBarStyleProperty.PropertyName)
                {
                    SetStatusBarStyle();
                }
            }
        }

        protected void SetStatusBarBackgroundColor()
        {
            try
            {
                var color = this.StatusBarBackgroundColor;
                // Color.Default means unset, so the platform bar is left as it is rather than
                // reset.
                if (color != Color.Default)
                {
                    this.StatusBar.SetBackgroundColor(color);
                }
            }
            catch
            {

            }
        }

        protected void SetStatusBarStyle()
        {
            try
            {
                var style = this.StatusBarStyle;
                // Unknown is the default and leaves the current style unchanged.
                if (style != ParentConnectionMobile.StatusBarStyle.Unknown)
                {
                    this.StatusBar.SetStatusBarStyle(style);
                }
            }
            catch
            {

            }
        }
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            base.LayoutChildren(x, y, width, height);

            // Runs after every layout pass, so changes to the safe area or to the Use*SafeArea
            // values are applied.
            SetPadding();
        }

        private void SetPadding()
        {
            try
            {
                var safeArea = display.SafeArea;

                // Edges that do not use the safe area keep their current padding. For example,
                // with only UseBottomSafeArea set, padding (10,10,10,0) and a bottom inset of 34,
                // the result is (10,10,10,34).
                var left = base.Padding.Left;
                var top = base.Padding.Top;
                var right = base.Padding.Right;
                var bottom = base.Padding.Bottom;

                if (UseLeftSafeArea)
                {
                    left = safeArea.Left;
                }

                if (UseTopSafeArea)
                {
                    top = safeArea.Top;
                }

                if (UseRightSafeArea)
                {
                    right = safeArea.Right;
                }

                if (UseBottomSafeArea)
                {
                    bottom = safeArea.Bottom;
                }

                var newPadding = new Thickness(left, top, right, bottom);
                // Padding is assigned and a layout forced only when a value changes.
                // LayoutChildren calls back into this method, so forcing a layout every time would
                // relayout on every pass.
                if (newPadding.Left != base.Padding.Left ||
                    newPadding.Top != base.Padding.Top ||
                    newPadding.Right != base.Padding.Right ||
                    newPadding.Bottom != base.Padding.Bottom)
                {
                    base.Padding = newPadding;
                    base.ForceLayout();
                }
                
            }
            catch
            {
                
            }
        }
    }
}
