// Stand-in for Android.Views: views with their click listener, layout, drawing and window visibility; the
// activity's window; and a layout inflater that builds views from the app's Resources/layout files and ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View : Java.Lang.Object
    {
        IOnClickListener clickListener;

        public View(Context context)
        {
            Context = context;
        }

        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        public Context Context { get; }
        /// <summary>
        /// Defaults to 0, so FindViewById(0) matches a view with no id; Android starts views at
        /// NO_ID (-1) and finds nothing for it.
        /// </summary>
        public int Id { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        internal bool WillNotDraw { get; private set; }

        public void SetOnClickListener(IOnClickListener listener) => clickListener = listener;

        public bool PerformClick()
        {
            clickListener?.OnClick(this);
            return clickListener != null;
        }

        public void SetWillNotDraw(bool willNotDraw) => WillNotDraw = willNotDraw;

        /// <summary>Drawing happens on the next frame, which draws every view on screen.</summary>
        public void Invalidate()
        {
        }

        /// <summary>
        /// Always starts at 0, 0 because nothing here scrolls; Android offsets the rectangle by the
        /// view's scroll position.
        /// </summary>
        public void GetDrawingRect(Rect outRect) => outRect.Set(0, 0, Width, Height);

        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != Left || t != Top || r - l != Width || b - t != Height;
            (Left, Top, Width, Height) = (l, t, r - l, b - t);
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        public virtual void Draw(Canvas canvas)
        {
            OnDraw(canvas);
            DispatchDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void DispatchDraw(Canvas canvas)
        {
        }

        // How a parent draws a view: one that will not draw only has its children drawn.
        internal void DrawOn(Canvas canvas)
        {
            if (WillNotDraw)
            {
                DispatchDraw(canvas);
            }
            else
            {
                Draw(canvas);
            }
        }

        protected virtual void OnAttachedToWindow()
        {
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        protected virtual void OnWindowVisibilityChanged(ViewStates visibility)
        {
        }

        public void DispatchWindowVisibilityChanged(ViewStates visibility) => OnWindowVisibilityChanged(visibility);

        internal void Attach()
        {
            OnAttachedToWindow();
            OnWindowVisibilityChanged(ViewStates.Visible);
        }

        internal void Detach()
        {
            OnWindowVisibilityChanged(ViewStates.Gone);
            OnDetachedFromWindow();
        }

        public virtual T FindViewById<T>(int id) where T : View => Id == id ? this as T : null;
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
            SetWillNotDraw(true);
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => children[index];

        /// <summary>
        /// Takes a child that already has a parent; Android throws IllegalStateException for that.
        /// </summary>
        public void AddView(View child) => children.Add(child);

        public void RemoveAllViews() => children.Clear();

        protected override void DispatchDraw(Canvas canvas) => children.ForEach(c => c.DrawOn(canvas));

        public override T FindViewById<T>(int id) => base.FindViewById<T>(id) ?? children.Select(c => c.FindViewById<T>(id)).FirstOrDefault(v => v != null);
    }

    public class Window : Java.Lang.Object
    {
        public Window(Context context)
        {
            DecorView = new ViewGroup(context);
        }

        public ViewGroup DecorView { get; }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        readonly Context context;

        LayoutInflater(Context context)
        {
            this.context = context;
        }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        /// <summary>Builds the layout named by the id in the app's Resource class from Resources/layout/NAME.axml.</summary>
        public View Inflate(int resource, ViewGroup root)
        {
            string name = ResourceName("Layout", f => (int)f.GetValue(null) == resource);
            var view = Create(XElement.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".axml")));
            root?.AddView(view);
            // Returns the inflated view even when root is given; Android returns root in that
            // case.
            return view;
        }

        View Create(XElement e)
        {
            // Java names map to .NET ones as the bindings do: android.support.v7.widget.Toolbar is Android.Support.V7.Widget.Toolbar.
            string name = e.Name.LocalName.Contains('.')
                ? string.Join(".", e.Name.LocalName.Split('.').Select(s => char.ToUpperInvariant(s[0]) + s.Substring(1)))
                : (e.Name.LocalName == "View" ? "Android.Views." : "Android.Widget.") + e.Name.LocalName;
            var view = (View)Activator.CreateInstance(typeof(View).Assembly.GetType(name, true), context);
            // Only android:id is read; every other attribute, text and layout parameters included,
            // is ignored, where Android applies them.
            string id = (string)e.Attribute(android + "id");
            if (id != null)
            {
                view.Id = (int)context.GetType().Assembly.GetTypes().First(t => t.Name == "Id" && t.DeclaringType?.Name == "Resource")
                    .GetField(id.Substring(id.IndexOf('/') + 1)).GetValue(null);
            }
            foreach (var child in e.Elements())
            {
                ((ViewGroup)view).AddView(Create(child));
            }
            return view;
        }

        string ResourceName(string kind, Func<FieldInfo, bool> match) =>
            context.GetType().Assembly.GetTypes().First(t => t.Name == kind && t.DeclaringType?.Name == "Resource").GetFields().First(match).Name;
    }
}
