// Stand-in, not the product: the app's backend part of the stand-in server. It serves the files of
// content/ with cache headers and takes the app's DebugOutput posts.
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace StandInServers
{
    public static partial class Servers
    {
        /// <summary>Seconds a content file may be used from a client cache before it is revalidated.</summary>
        public const int ContentMaxAge = 2;

        static partial void MapBackend(WebApplication app)
        {
            // Files get ETag and Last-Modified from the static file middleware (If-None-Match gives 304).
            var contentTypes = new FileExtensionContentTypeProvider();
            contentTypes.Mappings[".js"] = "application/javascript";
            contentTypes.Mappings[".xml"] = "text/xml";
            contentTypes.Mappings[".json"] = "application/json";
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "content")).FullName),
                ContentTypeProvider = contentTypes,
                OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "max-age=" + ContentMaxAge
            });

            app.MapPost("/DebugOutput", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                Console.WriteLine("DebugOutput #" + form["MessageOrder"] + " " + form["DateTime"] + " (UTC " + form["DateTimeUtc"] + "): " + form["Message"]);
                context.Response.Headers.CacheControl = "no-cache";
            });
        }
    }
}
