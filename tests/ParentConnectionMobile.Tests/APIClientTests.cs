/*
 * Exercises APIClient against a local HTTP server that StandInServers.Servers starts for each
 * test, covering GET caching with a TTL, revalidation of stale entries, fallback to the cache when
 * the server is gone, debug output and multipart form posts. Each test instance writes its pages
 * into the served content folder and gives the client its own cache folder. Dispose deletes both,
 * so every test begins with an empty cache and leaves no files behind. Tests stop their server
 * themselves once the requests they need are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galmeza.WebAPIClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace ParentConnectionMobile.Tests
{
    /// <summary>The app's web API client against the stand-in backend.</summary>
    public class APIClientTests : IDisposable
    {
        static readonly string Content = Path.Combine(AppContext.BaseDirectory, "content");
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh GUID folder and
        /// never sees another test's cache entries.
        /// </summary>
        readonly string cachePath = Path.Combine(Path.GetTempPath(), "apiclient-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds names recorded by Write so Dispose can delete them. Rewriting a name adds it
        /// twice, and the second File.Delete finds nothing, which File.Delete accepts without
        /// throwing.
        /// </summary>
        readonly List<string> files = new List<string>();

        // Writes a file into the served content folder and gives its relative URL.
        string Write(string name, string text)
        {
            // A null name gets a fresh unique .xml name. Passing an existing name overwrites that
            // file in place, which is how the tests change what the server returns.
            name ??= "apiclient-" + Guid.NewGuid().ToString("N") + ".xml";
            File.WriteAllText(Path.Combine(Content, name), text);
            files.Add(name);
            return name;
        }

        APIClient Client(string root) => new APIClient(cachePath) { SiteRootUrl = root };

        /// <summary>
        /// ContentMaxAge is multiplied by 1000 to give milliseconds. The extra 300 ms makes sure an
        /// entry fetched before the wait is past its TTL.
        /// </summary>
        static Task PastTTL() => Task.Delay(StandInServers.Servers.ContentMaxAge * 1000 + 300);

        public void Dispose()
        {
            files.ForEach(f => File.Delete(Path.Combine(Content, f)));
            // The delete is recursive because the client may create subfolders under its cache
            // path.
            if (Directory.Exists(cachePath)) Directory.Delete(cachePath, true);
        }

        [Fact]
        public async Task GetAsyncCachesPagesAndGetObjectAsyncReadsJson()
        {
            var (app, root) = await StandInServers.Servers.StartAsync();
            var client = Client(root);
            var page = Write(null, "<Label Text=\"one\"/>");
            var json = Write("apiclient-" + Guid.NewGuid().ToString("N") + ".json", "{\"Columns\": 4}");

            var first = await client.GetAsync(page);
            Assert.Equal("<Label Text=\"one\"/>", first.ResponseString);
            Assert.StartsWith("text/xml", first.GetResponseHeader("Content-Type"));
            Assert.True(first.CacheWithinTTL());
            Assert.Equal(4, (await client.GetObjectAsync<Dictionary<string, int>>(json))["Columns"]);

            // Within the TTL the cache answers: a change on the server is not seen yet.
            Write(page, "<Label Text=\"two\"/>");
            // The second read still gives "one" although the file now says "two", which shows the
            // cache answered without asking the server.
            Assert.Equal("<Label Text=\"one\"/>", (await client.GetAsync(page)).ResponseString);
            await app.StopAsync();
        }

        [Fact]
        public async Task StaleEntryIsKeptWhenUnchangedAndReplacedWhenChanged()
        {
            var (app, root) = await StandInServers.Servers.StartAsync();
            var client = Client(root);
            var same = Write(null, "<Label Text=\"same\"/>");
            var changed = Write(null, "<Label Text=\"old\"/>");
            // CacheKey identifies the stored entry. Keeping it across a stale read shows the entry
            // was revalidated rather than fetched again.
            var key = (await client.GetAsync(same)).CacheKey;
            var oldKey = (await client.GetAsync(changed)).CacheKey;
            Write(changed, "<Label Text=\"newer\"/>");  // other length: the ETag counts whole seconds
            await PastTTL();

            var kept = await client.GetAsync(same);
            Assert.Equal(key, kept.CacheKey);
            Assert.True(kept.CacheWithinTTL());
            Assert.Equal("<Label Text=\"same\"/>", kept.ResponseString);

            var replaced = await client.GetAsync(changed);
            // A different key means the changed response went into a new entry instead of
            // overwriting the old one.
            Assert.NotEqual(oldKey, replaced.CacheKey);
            Assert.True(replaced.CacheWithinTTL());
            // A further read within the new TTL is answered from the replacement entry.
            Assert.Equal("<Label Text=\"newer\"/>", (await client.GetAsync(changed)).ResponseString);
            await app.StopAsync();
        }

        [Fact]
        public async Task ServerStoppedCachedUrlAnswersAndUncachedThrows()
        {
            var (app, root) = await StandInServers.Servers.StartAsync();
            var client = Client(root);
            var page = Write(null, "<Label Text=\"kept\"/>");
            await client.GetAsync(page);
            await app.StopAsync();
            await PastTTL();

            // The stale entry's revalidation fails, so the cached copy answers.
            Assert.Equal("<Label Text=\"kept\"/>", (await client.GetAsync(page)).ResponseString);
            // Nothing cached and the network reported down by the client's reachability delegate.
            client.NetworkReachabilityDelegate = () => false;
            // Write(null, ...) makes a URL that was never fetched, so there is no cache entry to
            // fall back on. With reachability reporting false, the client throws
            // APIClientConnectionException.
            await Assert.ThrowsAsync<APIClientConnectionException>(() => client.GetAsync(Write(null, "<Label/>")));
        }

        [Fact]
        public async Task EveryDebugOutputReachesTheServer()
        {
            var (app, root) = await StandInServers.Servers.StartAsync();
            var client = Client(root);
            var output = new StringWriter();
            var console = Console.Out;
            // The server side prints the messages. Synchronized keeps the shared StringWriter
            // consistent if several threads write to it.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                await client.DebugOutputAsync("first message");
                await client.DebugOutputAsync("second message");
            }
            finally
            {
                // Restoring in finally keeps Console redirected only for this test, even when a
                // post fails.
                Console.SetOut(console);
                await app.StopAsync();
            }
            // The sequence numbers #1 and #2 show that each of the two posts arrived as a separate
            // message.
            Assert.Matches("DebugOutput #1 .*: first message", output.ToString());
            Assert.Matches("DebugOutput #2 .*: second message", output.ToString());
        }

        [Fact]
        public async Task PostedFormFileReachesTheServerAsAFile()
        {
            // The stand-in server plus an endpoint that answers with the fields and files it parsed.
            var app = StandInServers.Servers.Build("http://127.0.0.1:0");
            // Echoes fields as key=value and files as name:filename, joined by commas. Port 0 lets
            // the OS pick a free port, which app.Urls reports after StartAsync.
            app.MapPost("/upload", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return string.Join(",", form.Keys.Select(k => k + "=" + form[k]).Concat(form.Files.Select(f => f.Name + ":" + f.FileName)));
            });
            await app.StartAsync();
            var upload = Path.Combine(cachePath, "my photo.txt");
            // No GET has run yet, so the cache folder may not exist. Dispose later removes it
            // together with the upload file.
            Directory.CreateDirectory(cachePath);
            File.WriteAllText(upload, "picture");
            var data = new HttpFormData();
            data.AddValue("Title", "My photo");
            data.Add(new HttpFile("Upload", upload, "text/plain"));

            // The trailing slash lets the relative path "upload" resolve under the root instead of
            // replacing its last segment.
            var response = await Client(app.Urls.First() + "/").PostAsync("upload", data);
            await app.StopAsync();
            Assert.Equal("Title=My photo,Upload:my photo.txt", response.ResponseString);
        }
    }
}
