using System.Collections.Generic;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The rows of a list view of named values.
    /// </summary>
    public class ListViewItems : List<ListViewItem>
    {
    }

    /// <summary>
    /// One row: named values that cells bind to by indexer ("[Name]"), and the object the row
    /// stands for.
    /// </summary>
    public class ListViewItem : Dictionary<string, string>
    {
        public object Context;
    }
}
