/*
 * Integration tests that serve a small site from an HttpListener on a free loopback port and crawl
 * it through UrlManager, wired up the same way as the form. The constructor gives each test its
 * own temporary folder and a background server thread. Dispose closes the listener, restores the
 * shared wait time and deletes the folder. The server thread records requested paths, while the
 * manager's callbacks collect finished tasks, log text and stop signals. The tests then check
 * saved files, rewritten links, the depth limit, stopping, the path helpers and uninstalling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// UrlDownloader.BasePath and MaxWaitTime are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Free_Website_Downloader.Tests
{
    public class DownloaderTests : IDisposable
    {
        // Three pages reached by anchors above a deeper one, a stylesheet, a script, an image, a
        // broken link, and a page answered with 203 linked twice, whose two responses would hold
        // both connections to the host if left open. ROOT/ is replaced by the served address, so
        // some links are absolute.
        static readonly Dictionary<String, String> Pages = new Dictionary<String, String>
        {
            { "/", "<html><head><link rel=\"stylesheet\" href=\"style.css\"><script src=\"js/app.js\"></script></head><body><img src=\"img/logo.png\"><a href=\"cached.html?1\">c</a><a href=\"cached.html?2\">c</a><a href=\"sub/page.html\">sub</a><a href=\"missing.html\">missing</a><a href=\"ROOT/about.html\">about</a></body></html>" },
            { "/sub/page.html", "<html><body><a href=\"../deep.html\">deep</a></body></html>" },
            { "/about.html", "<html><body><a href=\"ROOT/\">home</a><img src=\"ROOT/img/logo.png\"></body></html>" },
            { "/deep.html", "<html><body>deep</body></html>" },
            { "/cached.html", "<html><body>cached</body></html>" },
            { "/style.css", "body { color: black; }" },
            { "/js/app.js", "var x = 1;" },
            { "/img/logo.png", "not really a png" },
        };

        /// <summary>
        /// A new GUID per test instance keeps tests from seeing each other's files.
        /// </summary>
        readonly String Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly HttpListener Listener = new HttpListener();
        readonly String Root;
        readonly List<String> Requested = new List<String>();
        readonly List<CrawlTask> Finished = new List<CrawlTask>();
        readonly StringBuilder Log = new StringBuilder();
        readonly ManualResetEvent StoppedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Counted as well as signalled, so a test can show that OnStoppedCrawling fired exactly
        /// once.
        /// </summary>
        int StoppedCount = 0;

        public DownloaderTests()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 lets the operating system choose an unused port. The TcpListener is stopped
            // right away so that HttpListener can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // HttpListener prefixes must end in a slash, and the page links rely on Root ending in
            // one too.
            Root = String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();
            Listener.Prefixes.Add(Root);
            Listener.Start();
            Thread server = new Thread(Serve);
            server.IsBackground = true;
            server.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // Once Listener is closed, GetContext throws, and the catch below ends the
                    // thread.
                    HttpListenerContext context = Listener.GetContext();
                    // AbsolutePath drops the query, so both "cached.html?1" and "cached.html?2"
                    // are served as "/cached.html".
                    String path = context.Request.Url.AbsolutePath;
                    lock (Requested)
                        Requested.Add(path);
                    if (Pages.ContainsKey(path))
                    {
                        byte[] body = Encoding.UTF8.GetBytes(Pages[path].Replace("ROOT/", Root));
                        if (path == "/cached.html")
                            context.Response.StatusCode = 203;
                        // Only "/" and ".html" paths are sent as text/html; the stylesheet, script
                        // and image go out as text/plain.
                        context.Response.ContentType = path.EndsWith("/") || path.EndsWith(".html") ? "text/html" : "text/plain";
                        // a stated length, as from a server that sends a file, rather than chunks
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    // Closing each response, including a 404 with no body, lets the client's
                    // connection be reused.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        public void Dispose()
        {
            Listener.Close();
            // MaxWaitTime is static, so the value a test lowered is put back at 30000 for the next
            // test.
            UrlDownloader.MaxWaitTime = 30000;
            Directory.Delete(Folder, true);
        }

        // Joins a UrlManager the way MainForm does.
        UrlManager Download(int level, int connections)
        {
            // Returns as soon as the crawl has started; callers wait on StoppedEvent.
            UrlManager manager = new UrlManager();
            manager.Info = new WebsiteDownloaderInfo();
            manager.Info.URL = Root;
            manager.Info.BasePath = Folder;
            manager.Info.MaxConnection = connections;
            manager.Info.Level = level;
            manager.Info.SleepAfterEachVisit = 10;
            manager.OnCrawlTaskFinished += delegate (CrawlTask task) { lock (Finished) Finished.Add(task); };
            manager.OnLog += delegate (String log) { lock (Log) Log.Append(log); };
            manager.OnStoppedCrawling += delegate { Interlocked.Increment(ref StoppedCount); StoppedEvent.Set(); };
            manager.Start();
            return manager;
        }

        /// <summary>
        /// Maps a site path to the local file the downloader would write. For example,
        /// "/img/logo.png" is resolved against Root and then passed to GetAbsoluteLocation with
        /// Folder.
        /// </summary>
        String Saved(String path)
        {
            return UrlDownloader.GetAbsoluteLocation(Folder, new Uri(new Uri(Root), path));
        }

        [Fact]
        public void PathRules()
        {
            // Set first, because BasePath is static and shared across tests.
            UrlDownloader.BasePath = Folder;
            // "../x.png" from /a/page.html climbs out of /a/ and resolves to /x.png.
            Assert.Equal(new Uri("http://h/x.png"), UrlDownloader.GetAbsoluteUrl(new Uri("http://h/a/page.html"), "../x.png"));
            // Expected null results: a malformed URL, encoded backslashes climbing upward, and a
            // mailto link.
            Assert.Null(UrlDownloader.GetAbsoluteUrl(new Uri("http://h/a/page.html"), "http://[bad"));
            Assert.Null(UrlDownloader.GetAbsoluteUrl(new Uri("http://h/page.html"), "..%5c..%5cx"));
            Assert.Null(UrlDownloader.GetAbsoluteUrl(new Uri("http://h/page.html"), "mailto:me@h.com"));

            String page = Path.Combine(Folder, "h", "a", "index.htm");
            // The page is saved in Folder/h/a/, so a stylesheet at the host root is reached with
            // one "../".
            Assert.Equal("../b.css", UrlDownloader.GetRelativeLocation(Folder, page, new Uri("http://h/b.css")));
        }

        [Fact]
        public void DownloadSavesSiteWithLocalLinks()
        {
            UrlDownloader.MaxWaitTime = 1000;
            // Depth 2 with 2 connections reaches /deep.html through /sub/page.html.
            Download(2, 2);
            Assert.True(StoppedEvent.WaitOne(30000), "OnStoppedCrawling did not fire");

            // Neither missing.html, which gets a 404, nor cached.html, which gets a 203, is
            // expected among the saved files.
            String[] files = { "/", "/sub/page.html", "/about.html", "/deep.html", "/style.css", "/js/app.js", "/img/logo.png" };
            foreach (String file in files)
            {
                Assert.True(File.Exists(Saved(file)), file + " was not saved");
                Assert.Contains(Finished, task => task.FilePath == Saved(file) && task.ThreadID != 0);
            }
            Assert.Contains("href=\"index.htm\"", File.ReadAllText(Saved("/about.html")));
            Assert.Contains("src=\"img/logo.png\"", File.ReadAllText(Saved("/about.html")));
            Assert.Contains("href=\"about.html\"", File.ReadAllText(Saved("/")));
            // The index.htm at the top of Folder is expected to link into the host's own folder.
            Assert.Contains("href=\"127.0.0.1/index.htm\"", File.ReadAllText(Path.Combine(Folder, "index.htm")));

            // The pause gives a second OnStoppedCrawling call time to arrive, so the count below
            // would catch it.
            Thread.Sleep(500);
            Assert.Equal(1, StoppedCount);
        }

        [Fact]
        public void StopEndsTheDownload()
        {
            UrlManager manager = Download(2, 2);
            // Stopping at once, before a level-2 page could be reached, must still raise
            // OnStoppedCrawling.
            manager.Stop();
            Assert.True(StoppedEvent.WaitOne(5000), "OnStoppedCrawling did not fire");
            Assert.False(File.Exists(Saved("/deep.html")));
        }

        [Fact]
        public void DepthLimitSavedResourcesAndBrokenLinks()
        {
            UrlDownloader.MaxWaitTime = 1000;
            String logo = Saved("/img/logo.png");
            // The logo is written before the crawl starts so the test can check that the
            // downloader leaves it alone.
            Directory.CreateDirectory(Path.GetDirectoryName(logo));
            File.WriteAllText(logo, "saved before");

            // With a single connection, requests arrive one after another, so the order of
            // Requested follows the crawl order used below.
            Download(1, 1);
            Assert.True(StoppedEvent.WaitOne(30000), "OnStoppedCrawling did not fire");

            // pages at the depth limit are copied as fetched, and what they link to is not fetched
            Assert.Equal(Pages["/about.html"].Replace("ROOT/", Root), File.ReadAllText(Saved("/about.html")));
            Assert.DoesNotContain("/deep.html", Requested);
            // resources of the pages above the limit are fetched
            Assert.True(File.Exists(Saved("/style.css")));
            Assert.True(File.Exists(Saved("/js/app.js")));
            // a resource already saved is not overwritten
            Assert.Equal("saved before", File.ReadAllText(logo));
            // a broken link is logged and the download goes on past it
            Assert.Contains("missing.html is interrupted", Log.ToString());
            // about.html is requested after missing.html, which shows the crawl went on past the
            // 404.
            Assert.True(Requested.IndexOf("/about.html") > Requested.IndexOf("/missing.html"));
        }

        [Fact]
        public void UninstallOpensThankYouPage()
        {
            // browser.sh is copied to a path under Folder built from the parts of the thank-you
            // URL. Because Folder is the working directory, the assertion below expects
            // browser.log there to name that URL.
            String page = Path.Combine(Folder, "http:", "vendor.example", "uninstall", "thankyou.php");
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser.sh"), page);

            // Runs installutil.exe from the runtime's own directory under mono, with /u against
            // the application's executable.
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.Arguments = String.Format("\"{0}\" /u \"{1}\"",
                Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "installutil.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeWebsiteDownloader.exe"));
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            using (Process installutil = Process.Start(start))
            {
                // The uninstall must finish within 60 seconds and exit with code 0.
                Assert.True(installutil.WaitForExit(60000));
                Assert.Equal(0, installutil.ExitCode);
            }
            Assert.Contains("vendor.example/uninstall/thankyou.php", File.ReadAllText(Path.Combine(Folder, "browser.log")));
        }
    }
}
