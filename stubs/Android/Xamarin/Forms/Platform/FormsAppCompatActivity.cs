// Stand-in for FormsAppCompatActivity and the platform of Xamarin.Forms.Platform.Android: the activity shows a
// Forms application; at each frame every element on screen has the renderer registered for it created and taken
// through its lifecycle (element changed, window visible, layout, draw), and alerts wait for an answer.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Xamarin.Forms.Internals;
using AGraphics = Android.Graphics;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.Support.V7.App.AppCompatActivity
    {
        public static int ToolbarResource { get; set; }

        public static int TabLayoutResource { get; set; }

        internal ViewGroup Toolbar { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (ToolbarResource != 0)
            {
                Toolbar = (ViewGroup)LayoutInflater.From(this).Inflate(ToolbarResource, Window.DecorView);
            }
        }

        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            Platform.Load(this, application);
        }

        /// <summary>Forms handles back first (a modal or pushed page is popped); otherwise the activity's own handling runs.</summary>
        public override void OnBackPressed()
        {
            var application = Application.Current;
            Page root = application?.NavigationProxy.ModalStack.LastOrDefault() ?? application?.MainPage;
            if (root == null || !root.SendBackButtonPressed())
            {
                base.OnBackPressed();
            }
        }
    }

    public static class Platform
    {
        static readonly Dictionary<VisualElement, IVisualElementRenderer> renderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        static readonly List<object> dialogs = new List<object>();
        static FormsAppCompatActivity activity;
        static Application application;
        static bool inBackground;

        static Platform()
        {
            Looper.MainLooper.Idle += DrawFrame;
            MessagingCenter.Subscribe<Page, AlertArguments>(dialogs, Page.AlertSignalName, (page, alert) => Show(alert, alert.Result.Task));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(dialogs, Page.ActionSheetSignalName, (page, sheet) => Show(sheet, sheet.Result.Task));
        }

        /// <summary>Raised after each frame, also when the app is in the background or closed.</summary>
        public static event Action FrameDrawn;

        /// <summary>What the last frame drew.</summary>
        public static AGraphics.Canvas Frame { get; private set; }

        /// <summary>The alerts (AlertArguments) and action sheets (ActionSheetArguments) showing, the front one last; each goes when answered.</summary>
        public static IReadOnlyList<object> Dialogs => dialogs.ToList();

        public static IVisualElementRenderer GetRenderer(VisualElement element) => element != null && renderers.TryGetValue(element, out var r) ? r : null;

        /// <summary>The elements on screen under the given one, in order: the current page of a page container, the flyout of a
        /// flyout (master-detail) page while it is presented, list and table cells with the views of view cells, and visible children.</summary>
        public static IEnumerable<Element> Shown(Element element)
        {
            if (element == null || element is VisualElement v && !v.IsVisible)
            {
                yield break;
            }
            yield return element;
            IEnumerable<Element> children = element switch
            {
                FlyoutPage f => f.IsPresented ? new Element[] { f.Flyout, f.Detail } : new Element[] { f.Detail },
                IPageContainer<Page> c => new Element[] { c.CurrentPage },
                ListView l when l.IsGroupingEnabled => GroupCells(((ITemplatedItemsView<Cell>)l).TemplatedItems),
                ListView l => ((ITemplatedItemsView<Cell>)l).TemplatedItems,
                TableView t => t.Root.SelectMany(section => section),
                ViewCell c => new Element[] { c.View },
                _ => ((IElementController)element).LogicalChildren
            };
            foreach (Element child in children.ToList())
            {
                foreach (Element shown in Shown(child))
                {
                    yield return shown;
                }
            }
        }

        static IEnumerable<Element> GroupCells(ITemplatedItemsList<Cell> groups)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups.GetGroup(i);
                yield return group.HeaderContent;
                foreach (Cell cell in group)
                {
                    yield return cell;
                }
            }
        }

        internal static void Load(FormsAppCompatActivity newActivity, Application newApplication)
        {
            renderers.Keys.ToList().ForEach(Detach);
            (activity, application) = (newActivity, newApplication);
        }

        static void Show(object dialog, System.Threading.Tasks.Task answered)
        {
            // The dialog is only recorded until its answer task completes and is then dropped on
            // the main loop; the real platform shows an Android dialog on screen.
            dialogs.Add(dialog);
            answered.ContinueWith(_ => Looper.MainLooper.Post(() => dialogs.Remove(dialog)));
        }

        static void DrawFrame()
        {
            if (activity != null && application == Application.Current)
            {
                if (global::Android.App.Activity.TaskInBackground != inBackground)
                {
                    inBackground = global::Android.App.Activity.TaskInBackground;
                    renderers.Values.ToList().ForEach(r => r.View.DispatchWindowVisibilityChanged(inBackground ? ViewStates.Gone : ViewStates.Visible));
                }
                Page root = application.NavigationProxy.ModalStack.LastOrDefault() ?? application.MainPage;
                if (!inBackground && root != null)
                {
                    Draw(root);
                }
            }
            FrameDrawn?.Invoke();
        }

        static void Detach(VisualElement element)
        {
            renderers[element].View.Detach();
            renderers[element].SetElement(null);
            renderers.Remove(element);
        }

        static void Draw(Page root)
        {
            var shown = Shown(root).OfType<VisualElement>().ToList();
            renderers.Keys.Except(shown).ToList().ForEach(Detach);
            foreach (var element in shown.Where(e => !renderers.ContainsKey(e)))
            {
                Type type = Registrar.Registered.GetHandlerTypeForObject(element);
                // With no renderer registered for the element's type, a DefaultRenderer is made,
                // so every element shown gets a view to lay out and draw.
                var renderer = type == null ? new DefaultRenderer(activity) : (IVisualElementRenderer)Activator.CreateInstance(type, activity);
                renderers[element] = renderer;
                renderer.SetElement(element);
                renderer.View.Attach();
            }
            // Orientation comes from the activity's requested orientation, and the root is laid
            // out in a fixed 360 by 640 area, or 640 by 360 in landscape, where the real platform
            // uses the device window's own size.
            bool landscape = activity.RequestedOrientation == ScreenOrientation.Landscape;
            root.Layout(new Rectangle(0, 0, landscape ? 640 : 360, landscape ? 360 : 640));
            var canvas = new AGraphics.Canvas();
            foreach (var element in shown)
            {
                var view = renderers[element].View;
                Rectangle b = element.Bounds;
                view.Layout((int)b.X, (int)b.Y, (int)(b.X + Math.Max(0, b.Width)), (int)(b.Y + Math.Max(0, b.Height)));
                view.DrawOn(canvas);
            }
            Frame = canvas;
        }
    }
}
