using System.Collections.ObjectModel;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The observable collection that the app's list views are bound to.
    /// </summary>
    public class ObservableCollectionFast<T> : ObservableCollection<T>
    {
    }
}
