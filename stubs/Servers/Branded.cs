// Stand-in, not the product: the backend's branded grade info for grades: pages. Branding/{id} gives
// the data file's district {id} (GradeSpeed or txConnect) with its login pages on this server, a title
// and colours; "?test={id}" names another district of the file as the test district.
namespace StandInServers
{
    public static partial class Servers
    {
        static partial void MapBranded(WebApplication app)
        {
            app.MapGet("/Branding/{id}", (string id, string test, HttpContext context) =>
            {
                string root = context.Request.Scheme + "://" + context.Request.Host + "/";
                object Info(PortalDistrict d) => d == null ? null : new
                {
                    d.Id,
                    d.Name,
                    Urls = d.Urls.Select(u => new { Url = root + u.Path, u.LoginType, PortalType = d.Portal })
                };
                PortalDistrict district = PortalData.Current.District(id);
                if (district == null)
                {
                    return Results.NotFound();
                }
                context.Response.Headers.CacheControl = "no-cache";
                return Results.Json(new
                {
                    Title = district.Name + " Grades",
                    HighlightColor = "#E87722",
                    StudentHeaderBackgroundColor = "#00573F",
                    StudentHeaderTextColor = "#FFFFFF",
                    LoginMessageTextColor = "#B00020",
                    TextColor = "#1A1A1A",
                    DetailTextColor = "#5F6368",
                    EmailLinkTextColor = "#00573F",
                    ValueTextColor = "#7A7A7A",
                    District = Info(district),
                    TestDistrict = test == null ? null : Info(PortalData.Current.District(test)),
                });
            });
        }
    }
}
