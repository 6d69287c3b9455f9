using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Shows one of its Children at a time, with a pager of dots, one a child, to pick another.
    /// A swipe left or right moves to the next or previous child. SelectedIndexChanged is raised
    /// only when the index changes.
    /// </summary>
    public class PagedCarouselLayout : ContentView
    {
        public ObservableCollection<View> Children { get; } = new ObservableCollection<View>();

        public event Action<int> SelectedIndexChanged;

        /// <summary>
        /// The pager is drawn over the bottom of the child instead of below it.
        /// </summary>
        public bool OverlayPager { get; set; } = true;

        /// <summary>
        /// A newly selected child slides in.
        /// </summary>
        public bool Animated { get; set; } = true;

        int p_selectedIndex;
        public int SelectedIndex
        {
            get { return p_selectedIndex; }
            set
            {
                if (value == p_selectedIndex)
                {
                    return;
                }
                int direction = Math.Sign(value - p_selectedIndex);
                p_selectedIndex = value;
                Show(direction);
                SelectedIndexChanged?.Invoke(value);
            }
        }

        Grid p_grid = new Grid() { RowSpacing = 0 };
        StackLayout p_pager = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End };

        public PagedCarouselLayout()
        {
            p_grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
            p_grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Content = p_grid;
            Children.CollectionChanged += (sender, e) => Show(0);
            foreach (SwipeDirection swipe in new[] { SwipeDirection.Left, SwipeDirection.Right })
            {
                var recognizer = new SwipeGestureRecognizer() { Direction = swipe };
                recognizer.Swiped += (sender, e) =>
                {
                    int index = SelectedIndex + (e.Direction == SwipeDirection.Left ? 1 : -1);
                    if (index >= 0 && index < Children.Count)
                    {
                        SelectedIndex = index;
                    }
                };
                GestureRecognizers.Add(recognizer);
            }
        }

        void Show(int direction)
        {
            p_grid.Children.Clear();
            p_pager.Children.Clear();
            if (p_selectedIndex < 0 || p_selectedIndex >= Children.Count)
            {
                return;
            }
            View child = Children[p_selectedIndex];
            p_grid.Children.Add(child, 0, 0);
            for (int i = 0; i < Children.Count; i++)
            {
                int index = i;
                var dot = new Label() { Text = i == p_selectedIndex ? "\u25CF" : "\u25CB" };
                dot.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => SelectedIndex = index) });
                p_pager.Children.Add(dot);
            }
            p_grid.Children.Add(p_pager, 0, OverlayPager ? 0 : 1);
            if (Animated && direction != 0 && Width > 0)
            {
                child.TranslationX = direction * Width;
                child.TranslateTo(0, 0, 250);
            }
        }
    }
}
