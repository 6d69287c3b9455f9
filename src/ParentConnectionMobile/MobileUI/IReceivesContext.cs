using System.Threading.Tasks;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// A page or view built from markup that is handed its context once the tree is built.
    /// </summary>
    public interface IReceivesContext
    {
        Task SetContextAsync(Context context);
    }
}
