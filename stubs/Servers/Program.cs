// Stand-in, not the product: one loopback web server that plays the app's backend and the two grade
// portals (GradeSpeed and txConnect), all rendered from data/ and content/. Start it with the address
// to listen on: dotnet run --project stubs/Servers -- http://127.0.0.1:5080
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace StandInServers
{
    public static partial class Servers
    {
        public static async Task Main(string[] args)
        {
            var app = Build(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
            await app.RunAsync();
        }

        /// <summary>Builds the server on a loopback address ("http://127.0.0.1:0" takes a free port).</summary>
        public static WebApplication Build(string url)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            MapBackend(app);      // content folder and DebugOutput (Backend.cs)
            MapDistricts(app);    // the district list the app loads at start (Districts.cs)
            MapBranded(app);      // branded grade info for grades: pages (Branded.cs)
            MapGradeSpeed(app);   // GradeSpeed portal (GradeSpeedPortal.cs)
            MapTxConnect(app);    // txConnect portal (TxConnectPortal.cs)
            return app;
        }

        /// <summary>Starts the server on a free loopback port and gives it with its root URL (ending in "/").</summary>
        public static async Task<(WebApplication App, string Root)> StartAsync()
        {
            var app = Build("http://127.0.0.1:0");
            await app.StartAsync();
            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            return (app, addresses.First().TrimEnd('/') + "/");
        }

        static partial void MapBackend(WebApplication app);
        static partial void MapGradeSpeed(WebApplication app);
        static partial void MapTxConnect(WebApplication app);
        static partial void MapDistricts(WebApplication app);
        static partial void MapBranded(WebApplication app);
    }
}
