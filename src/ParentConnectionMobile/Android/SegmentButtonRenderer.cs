/*
 * Renders segment buttons with one shared click listener that raises the click on the Forms
 * element and then copies the element's text back onto the native button. The listener finds its
 * renderer through the clicked view's tag, so it ignores a view whose tag is not a
 * SegmentButtonRenderer.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SegmentedControls.Android.SegmentButton), typeof(ParentConnectionMobile.Android.SegmentButtonRenderer))]

namespace ParentConnectionMobile.Android
{
    /// <summary>
    /// Segment button renderer.
    /// </summary>
    public class SegmentButtonRenderer : ButtonRenderer
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SegmentButtonRenderer"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public SegmentButtonRenderer(Context context) : base(context)
        {
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Raises the element changed event.
        /// </summary>
        /// <param name="e">The <see cref="ElementChangedEventArgs<Button>"/> instance containing the event data.</param>
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);

            // Control is null when there is no native button yet, and then no listener is
            // attached.
            if (Control != null)
                Control.SetOnClickListener(ButtonClickListener.Instance.Value);
        }

        #endregion

        #region Methods

        private void ForceUpdateText()
        {
            Control.Text = Element.Text;
        }

        private void HandleClick(object sender, EventArgs e)
        {
            ForceUpdateText();
        }

        #endregion

        #region Methods

        private class ButtonClickListener : Java.Lang.Object, global::Android.Views.View.IOnClickListener
        {
            /// <summary>
            /// Lazy builds the listener on first use, and every renderer after that shares the same
            /// instance.
            /// </summary>
            public static readonly Lazy<ButtonClickListener> Instance =
                                new Lazy<ButtonClickListener>(() => new ButtonClickListener());

            public void OnClick(global::Android.Views.View v)
            {
                var renderer = v.Tag as SegmentButtonRenderer;
                if (renderer != null)
                {
                    ((SegmentedControls.Android.SegmentButton)renderer.Element).SendClicked();
                    // The text is copied again after SendClicked, so the native button shows the
                    // element's text as it stands once the click handlers have run.
                    renderer.ForceUpdateText();
                }
            }
        }

        #endregion
    }
}
