// Stand-in for XLabs.Platform.Services (not served): reachability is the machine's own network
// state.
using System.Net.NetworkInformation;

namespace XLabs.Platform.Services
{
    public interface IConnectivity
    {
        bool IsReachable();
    }

    public class Network : IConnectivity
    {
        public bool IsReachable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
