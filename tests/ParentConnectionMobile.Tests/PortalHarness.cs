using System;
using System.Threading.Tasks;

namespace ParentConnectionMobile.Tests
{
    /// <summary>
    /// What the portal tests share: a test run against the stand-in servers, and dates as the portals write them.
    /// </summary>
    static class PortalHarness
    {
        public static async Task WithPortal(Func<string, Task> test)
        {
            var (app, root) = await StandInServers.Servers.StartAsync();
            try
            {
                await test(root);
            }
            finally
            {
                await app.StopAsync();
            }
        }

        public static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
