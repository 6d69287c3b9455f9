using System.Threading.Tasks;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// A page opened by an href that loads itself from its context (its Uri and APIClient).
    /// </summary>
    public interface INavigationContextPage
    {
        Task LoadContextAsync(Context context);
    }
}
