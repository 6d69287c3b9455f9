/*
 * Describes the rows the grade lists display and builds the ListView that shows them. Template
 * binds three labels to a row's Text, Detail and Value by property name. CreateListView attaches
 * that template to either a flat sequence of ListRow or a sequence of ListGroup. Item travels with
 * the row but is never displayed, so selection handlers can get back the object the row came from.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A row of the grade screens' lists: a title, detail lines and a value on the right, for Item.
    /// </summary>
    public class ListRow
    {
        public string Text { get; set; }
        public string Detail { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The row's source object, such as the CycleGrade set in GradeCycleLoadingView; it is
        /// never bound to a cell.
        /// </summary>
        public object Item { get; set; }

        public ListRow(string text, string detail, string value, object item)
        {
            Text = text;
            Detail = detail;
            Value = value;
            Item = item;
        }

        /// <summary>
        /// A cell showing a ListRow.
        /// </summary>
        public static DataTemplate Template()
        {
            // The factory runs once per cell that is created. Binding through nameof keeps the
            // paths matched to the property names if they are renamed.
            return new DataTemplate(() =>
            {
                var text = new Label() { FontAttributes = FontAttributes.Bold };
                text.SetBinding(Label.TextProperty, nameof(Text));
                var detail = new Label() { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                detail.SetBinding(Label.TextProperty, nameof(Detail));
                var value = new Label() { VerticalOptions = LayoutOptions.Center, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
                value.SetBinding(Label.TextProperty, nameof(Value));
                var grid = new Grid() { Padding = new Thickness(15, 5) };
                // The star column takes whatever width the value column leaves over, so a long
                // title wraps inside it instead of pushing the value off the row.
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                grid.Children.Add(new StackLayout() { Children = { text, detail } }, 0, 0);
                grid.Children.Add(value, 1, 0);
                return new ViewCell() { View = grid };
            });
        }

        /// <summary>
        /// A list of rows, grouped when groups are given.
        /// </summary>
        public static ListView CreateListView(System.Collections.IEnumerable rows, bool grouped)
        {
            // HasUnevenRows lets rows with several detail lines grow taller instead of being cut
            // to one height.
            var listView = new ListView() { HasUnevenRows = true, ItemTemplate = Template(), ItemsSource = rows, IsGroupingEnabled = grouped };
            if (grouped)
            {
                // Each group's header binds to its Title, so when grouped is true, rows must be an
                // enumerable of ListGroup; plain ListRow objects have no Title to bind.
                listView.GroupDisplayBinding = new Binding(nameof(ListGroup.Title));
            }
            return listView;
        }
    }

    /// <summary>
    /// One group of rows together with the header text that CreateListView binds through Title.
    /// </summary>
    public class ListGroup : List<ListRow>
    {
        public string Title { get; set; }

        public ListGroup(string title)
        {
            Title = title;
        }
    }
}
