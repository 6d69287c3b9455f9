// Stand-in, not the product: the backend's district list, which the app loads at start. It lists the
// data file's districts with their login pages on the portal stand-ins of this same server.
namespace StandInServers
{
    public static partial class Servers
    {
        static partial void MapDistricts(WebApplication app)
        {
            app.MapGet("/Districts", (HttpContext context) =>
            {
                string root = context.Request.Scheme + "://" + context.Request.Host + "/";
                context.Response.Headers.CacheControl = "no-cache";
                return Results.Json(PortalData.Current.Districts.Select(d => new
                {
                    d.Id,
                    d.Name,
                    Urls = d.Urls.Select(u => new { Url = root + u.Path, u.LoginType, PortalType = d.Portal })
                }));
            });
        }
    }
}
