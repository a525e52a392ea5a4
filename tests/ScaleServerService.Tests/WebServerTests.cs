/*
 * Starts a WebServer on a free port and checks the front page from the source tree's www folder.
 * That page must come back as text/html with its $Server placeholder replaced by the service JSON
 * address. It then points the server at a folder of its own while running, expects a file from it
 * as text/css, and expects 404 for a missing file. Last, it calls ReturnDocument directly with a
 * path that climbs out of the served folder and expects a not-found body with no content stream.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace ScaleServerService.Tests
{
    public class WebServerTests
    {
        /// <summary>
        /// Climbs from the test binaries' folder to the first ancestor that holds a src folder,
        /// then goes down to the program's www folder.
        /// </summary>
        static string PageFolder()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "src")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "src", "ScaleServerService", "www");
        }

        [Fact]
        public void ServesTheFrontPageFilesAndNotFound()
        {
            TestEnvironment.Init();
            LocalSettings.WriteString("WebServer", "ServerIP", "127.0.0.1");
            LocalSettings.WriteInt("Service", "Port", 6103);
            string styles = Path.Combine(TestEnvironment.Folder, "styles");
            Directory.CreateDirectory(styles);
            File.WriteAllText(Path.Combine(styles, "site.css"), "body { color: black; }");

            WebServer server = new WebServer();
            server.Port = TestEnvironment.FreePort();
            server.RootPath = PageFolder();
            server.Start();
            try
            {
                string root = string.Format("http://127.0.0.1:{0}/", server.Port);
                using (WebClient web = new WebClient())
                {
                    string page = web.DownloadString(root);
                    Assert.Contains("http://127.0.0.1:6103/json", page);
                    Assert.DoesNotContain("$Server", page);
                    Assert.Equal("text/html", web.ResponseHeaders[HttpResponseHeader.ContentType]);

                    // RootPath is changed while the server runs, and the next request is expected
                    // to read from the new folder.
                    server.RootPath = styles;
                    Assert.Equal("body { color: black; }", web.DownloadString(root + "site.css"));
                    Assert.Equal("text/css", web.ResponseHeaders[HttpResponseHeader.ContentType]);

                    // WebClient throws WebException for a 404; the status code is read from the
                    // response attached to it.
                    WebException missing = Assert.Throws<WebException>(() => web.DownloadString(root + "missing.html"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
                }

                // a path that leaves the served folder is not found
                File.WriteAllText(Path.Combine(TestEnvironment.Folder, "outside.css"), "outside");
                RemObjects.InternetPack.Http.HttpServerResponse outside = new RemObjects.InternetPack.Http.HttpServerResponse();
                // Called directly rather than through WebClient, because the client's Uri handling
                // can remove "/../" from a URL before the request is sent.
                server.ReturnDocument(outside, styles + "/../outside.css", "text/css");
                Assert.Null(outside.ContentStream);
                Assert.Contains("not found", outside.ContentString);
            }
            finally
            {
                // The server stops in finally, so its port is released even when an assertion
                // fails.
                server.Stop();
            }
        }
    }
}
