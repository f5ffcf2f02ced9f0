/*
 * Mirrors a website into a local folder. A UrlManager seeds a shared queue with the root URL and
 * starts one background UrlDownloader thread per allowed connection. Each thread repeatedly takes
 * a task, downloads it, and for HTML pages below the depth limit rewrites link, script, anchor and
 * image references to relative local paths and hands the discovered URLs back to the manager. The
 * manager filters new URLs by visited state and depth, guards its queue, visited set and stop
 * counter with separate lock objects, and raises its stopped event once every thread has left its
 * loop. Info must be set before Start, which reads its URL, BasePath and MaxConnection; an
 * installer class also opens a web page after uninstall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Free_Website_Downloader
{
    /// <summary>
    /// Installer tools from System.Configuration.Install find and run this class because of the
    /// RunInstaller attribute.
    /// </summary>
    [RunInstaller(true)]
    public class FreeWebsiteDownloaderInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
        /// <summary>
        /// The page that is opened after the product is uninstalled.
        /// </summary>
        String link = "http://vendor.example/uninstall/thankyou.php";
        public FreeWebsiteDownloaderInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Process.Start with a URL hands it to the shell, which opens the default handler; this
        /// happens before the base call raises AfterUninstall to any subscribers.
        /// </summary>
        protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
        {
            System.Diagnostics.Process.Start(link);
            base.OnAfterUninstall(savedState);
        }

    }


    /// <summary>
    /// One unit of crawl work: the URL, the local file it is saved to, the kind of tag it came from
    /// and its depth.
    /// </summary>
    public class CrawlTask
    {
        public Uri Url
        {
            get;
            set;
        }
        public String FilePath
        {
            get;
            set;
        }
        public UrlSource Source
        {
            get;
            set;
        }
        /// <summary>
        /// Depth in anchor hops from the root page; link, script and image references keep the
        /// level of the page that referenced them.
        /// </summary>
        public int Level
        {
            get;
            set;
        }

        /// <summary>
        /// Set by the worker only after a response arrives, so it stays 0 for tasks that fail
        /// before that.
        /// </summary>
        public int ThreadID
        {
            get;
            set;
        }

    }

    /// <summary>
    /// Records which tag produced a URL; only tasks from anchors (and the root) are parsed for
    /// further URLs, and only they trigger the pause after a visit.
    /// </summary>
    public enum UrlSource
    {
        a,
        link,
        source,
        img
    }

    /// <summary>
    /// Crawl settings read by the manager and all workers: MaxConnection is both the thread count
    /// and the number of stops awaited, Level is the maximum depth, and SleepAfterEachVisit is
    /// passed to Thread.Sleep in milliseconds.
    /// </summary>
    public class WebsiteDownloaderInfo
    {
        public String URL
        {
            get;
            set;
        }
        public String BasePath
        {
            get;
            set;
        }
        public int MaxConnection
        {
            get;
            set;
        }
        public int Level
        {
            get;
            set;
        }
        public int SleepAfterEachVisit
        {
            get;
            set;
        }
    }


    class UrlManager
    {

        /// <summary>
        /// Keyed by Uri.ToString(); entries are added in OnCrawlTaskFinishedHandler after a
        /// download completes and checked in OnAddNewCrawlTasksHandler.
        /// </summary>
        HashSet<String> VisitedUrl = new HashSet<string>();
        public WebsiteDownloaderInfo Info
        {
            get;
            set;
        }
        public delegate void CrawlTaskFinished(CrawlTask task);
        public delegate void LogEvent(String log);
        public delegate void StoppedCrawling();
        /// <summary>
        /// These delegates are invoked directly on the worker threads that raise them, so
        /// subscribers run on those threads.
        /// </summary>
        public CrawlTaskFinished OnCrawlTaskFinished;
        public StoppedCrawling OnStoppedCrawling;
        public LogEvent OnLog;
        /// <summary>
        /// Set by Stop; workers test it only before taking each task, so a download already in
        /// progress runs to its end.
        /// </summary>
        public bool StopCrawling
        {
            get;
            set;
        }
      
        /// <summary>
        /// Shared by all workers; every access here goes through a lock on TasksDummy.
        /// </summary>
        public Queue<CrawlTask> Tasks = new Queue<CrawlTask>();

        /// <summary>
        /// One lock object per shared structure; OnAddNewCrawlTasksHandler nests TasksDummy inside
        /// VisitedUrlDummy, while Stop takes them one after the other.
        /// </summary>
        Dummy TasksDummy = new Dummy();
        Dummy VisitedUrlDummy = new Dummy();
        Dummy StoppedThrDummy = new Dummy();

        public void Start()
        {
            // Resetting the counter lets a new run count its own thread exits from zero.
            StoppedThread = 0;

            Uri rootUri = new Uri(Info.URL);
            // BasePath is static, so every UrlDownloader shares this one value.
            UrlDownloader.BasePath = Info.BasePath;
            //makes a index page for lunching the downloaded website
            MakeIndexFile(UrlDownloader.BasePath, UrlDownloader.GetRelativeLocation(UrlDownloader.BasePath, UrlDownloader.BasePath + "\\index.htm", rootUri));
            CrawlTask rootTask = new CrawlTask();
            rootTask.Url = rootUri;
            rootTask.FilePath = UrlDownloader.GetAbsoluteLocation(Info.BasePath, rootTask.Url);
            rootTask.Level = 0;
            rootTask.Source = UrlSource.a;

            Tasks.Enqueue(rootTask);

            // With MaxConnection at 0 no thread starts, so OnStoppedCrawling is never raised.
            for (int i = 0; i < Info.MaxConnection; i++)
            {

                UrlDownloader downloader = new UrlDownloader();
                downloader.OnFoundNewUrls += new UrlDownloader.FoundNewUrls(OnAddNewCrawlTasksHandler);
                downloader.OnCrawlTaskFinished += new UrlDownloader.CrawlTaskFinished(OnCrawlTaskFinishedHandler);
                downloader.OnStoppedCrawling += new UrlDownloader.StoppedCrawling(OnStoppedThreadHandler);
                downloader.OnLog += new UrlDownloader.LogEvent(OnLogHandler);
                // The worker uses the manager to pull tasks, read Info and check StopCrawling.
                downloader.Manager = this;

                ThreadStart starter = new ThreadStart(downloader.Crawl);

                Thread th = new Thread(starter);
                // Background threads do not keep the process alive once the foreground threads
                // end.
                th.IsBackground = true;
                th.Start();
            }



        }
        /// <summary>
        /// Relays worker log messages to the subscriber of OnLog, if any.
        /// </summary>
        public void OnLogHandler(String message)
        {
            if (OnLog != null)
            {
                OnLog(message);
            }
        }

        /// <summary>
        /// After the queue is cleared GetNextTask returns null; workers already downloading finish
        /// that task and then see StopCrawling at the top of their loop.
        /// </summary>
        public void Stop()
        {
            StopCrawling = true;
        //Clear the task queue
            lock (TasksDummy)
            {
                Tasks.Clear();
            }
            lock (VisitedUrlDummy)
            {
                VisitedUrl.Clear();
            }
        }
        //makes the lunching page
        public void MakeIndexFile(String baseDir, String relativePath)
        {
            // The template is read from "index.template" relative to the current working
            // directory, every "{{url}}" is replaced, and index.htm in baseDir is overwritten;
            // baseDir must already exist since no folder is created here.
            String TemplateText = "";
            using (StreamReader stt = new StreamReader("index.template"))
            {
                TemplateText = stt.ReadToEnd();
            }

            TemplateText = TemplateText.Replace("{{url}}", relativePath);

            using (StreamWriter stw = new StreamWriter(Path.Combine(baseDir, "index.htm")))
            {
                stw.Write(TemplateText);
            }

        }

        /// <summary>
        /// Returns null when the queue is empty, which workers treat as idle time rather than as an
        /// end signal.
        /// </summary>
        public CrawlTask GetNextTask()
        {
            CrawlTask task = null;
            //lock the queue and pops a task
            lock (TasksDummy)
            {
                if (Tasks.Count > 0)
                    task = Tasks.Dequeue();
            }
            return task;
        }
        /// <summary>
        /// Incremented once per exiting worker under StoppedThrDummy.
        /// </summary>
        public int StoppedThread = 0;
        // in this method if task url is not already crawled it will be added to the task queue
        public void OnAddNewCrawlTasksHandler(List<CrawlTask> newTasks)
        {
            // Each task is checked and enqueued under the visited-set lock, so the membership test
            // and the enqueue are not separated by another thread's finish.
            foreach (CrawlTask task in newTasks)
            {
                lock (VisitedUrlDummy)
                {
                    if (!VisitedUrl.Contains(task.Url.ToString()) && task.Level <= Info.Level)
                    {
                        lock (TasksDummy)
                        {
                            Tasks.Enqueue(task);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Marks a URL visited only when its download completed without an exception, then reports
        /// it.
        /// </summary>
        public void OnCrawlTaskFinishedHandler(CrawlTask task)
        {

            //a bit tricky: since the HashSet object is not thread-safe, I made additional object just for locking
            lock (VisitedUrlDummy)
            {
                VisitedUrl.Add(task.Url.ToString());
            }

            if (OnCrawlTaskFinished != null)
            {
                OnCrawlTaskFinished(task);   // call the GUI Thread to print it on the list and report the progress  
            }

        }

        /// <summary>
        /// The event fires inside the lock when the count reaches MaxConnection, so it is raised at
        /// most once per run.
        /// </summary>
        public void OnStoppedThreadHandler()
        {
            lock (StoppedThrDummy)
            {
                StoppedThread++;
                if (StoppedThread == Info.MaxConnection)
                {
                    if (OnStoppedCrawling != null)
                    {
                        OnStoppedCrawling(); // call the GUI Thread to notify the user   
                    }
                }
            }
        }
    }

    /// <summary>
    /// Empty class used only as a lock target.
    /// </summary>
    class Dummy
    {
    }

    /// <summary>
    /// One instance per worker thread; CurrentTask and WaitTime belong to that thread, while
    /// BasePath is static and shared.
    /// </summary>
    class UrlDownloader
    {
        public static String BasePath
        {
            get;
            set;
        }
        /// <summary>
        /// Milliseconds of uninterrupted empty polling after which a worker gives up and exits.
        /// </summary>
        public static int MaxWaitTime = 30000;
        public delegate void CrawlTaskFinished(CrawlTask task);
        public delegate void FoundNewUrls(List<CrawlTask> tasks);
        public delegate void LogEvent(String log);
        public delegate void StoppedCrawling();
        public LogEvent OnLog;
        public FoundNewUrls OnFoundNewUrls;
        public CrawlTaskFinished OnCrawlTaskFinished;
        public CrawlTask CurrentTask;
        public StoppedCrawling OnStoppedCrawling;
        public UrlManager Manager
        {
            get;
            set;
        }
        public String DomainPath
        {
            get
            {
                return Path.Combine(BasePath, CurrentTask.Url.Host);
            }
        }
        /// <summary>
        /// Idle milliseconds accumulated in 100 ms steps; reset to 0 whenever a task is obtained.
        /// </summary>
        public int WaitTime = 0;
       
        public void Crawl()
        {
            try
            {
                AddLog(String.Format("{0} - Crawl thread {1} is started\n", DateTime.Now, Thread.CurrentThread.ManagedThreadId));

                while (!Manager.StopCrawling)
                {
                    CurrentTask = Manager.GetNextTask();
                    if (CurrentTask == null)
                    {
                        // The sleep precedes the check: after 300 empty polls WaitTime is 30000,
                        // which is not greater than MaxWaitTime, so the worker exits on the 301st
                        // poll at 30100.
                        WaitTime += 100;
                        Thread.Sleep(100);
                        if (WaitTime > MaxWaitTime)
                        {
                            break;
                        }
                        continue;
                    }
                    else
                        WaitTime = 0;

                    // The host folder is created before any file for that host is written.
                    if (!Directory.Exists(DomainPath))
                    {
                        Directory.CreateDirectory(DomainPath);

                    }
                    try
                    {
                        // GetResponse throws a WebException for error statuses such as 404; the
                        // catch below logs it, so the task is neither reported finished nor marked
                        // visited.
                        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(CurrentTask.Url);
                       
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        CurrentTask.ThreadID = Thread.CurrentThread.ManagedThreadId;
                        
                        // A success status other than 200 skips saving but still closes the
                        // response and reports the task finished.
                        if (response != null && response.StatusCode == HttpStatusCode.OK)
                        {
                            // With Info.Level = 2 the root (0) and its anchors (1) are parsed,
                            // while anchors found on level 1 pages get level 2 and are saved but
                            // not parsed; scripts, links and images are never parsed.
                            if (response.ContentType.Contains("text/html") && CurrentTask.Source == UrlSource.a && CurrentTask.Level < Manager.Info.Level)
                            {

                                // HtmlAgilityPack builds a node tree whose attributes are edited
                                // in place and then saved.
                                HtmlAgilityPack.HtmlDocument HtmlDoc = new HtmlAgilityPack.HtmlDocument();
                                using (Stream stream = response.GetResponseStream())
                                    HtmlDoc.Load(stream);
                                if (HtmlDoc.DocumentNode != null)
                                {
                                    List<CrawlTask> newTasks = new List<CrawlTask>();

                                    // Stylesheet and other link targets keep the page's level and
                                    // are stored as raw files.
                                    HtmlAgilityPack.HtmlNodeCollection nodes = HtmlDoc.DocumentNode.SelectNodes("//link");
                                    if (nodes != null)
                                    foreach (HtmlAgilityPack.HtmlNode node in nodes)
                                    {
                                        if (node.Attributes.Contains("href"))
                                        {
                                            Uri absUrl = GetAbsoluteUrl(CurrentTask.Url, node.Attributes["href"].Value);
                                            if (absUrl != null)
                                            {
                                                CrawlTask task = new CrawlTask();

                                                task.Url = absUrl;
                                                task.FilePath = GetAbsoluteLocation(BasePath, absUrl);
                                                task.Level = CurrentTask.Level;
                                                task.Source = UrlSource.link;
                                                newTasks.Add(task);

                                                node.Attributes["href"].Value = GetRelativeLocation(BasePath, CurrentTask.FilePath, absUrl);
                                            }
                                        }
                                    }

                                    nodes = HtmlDoc.DocumentNode.SelectNodes("//script");
                                    if (nodes != null)
                                    foreach (HtmlAgilityPack.HtmlNode node in nodes)
                                    {
                                        if (node.Attributes.Contains("src"))
                                        {
                                            Uri absUrl = GetAbsoluteUrl(CurrentTask.Url, node.Attributes["src"].Value);
                                            if (absUrl != null)
                                            {
                                                CrawlTask task = new CrawlTask();

                                                task.Url = absUrl;
                                                task.FilePath = GetAbsoluteLocation(BasePath, absUrl);
                                                task.Level = CurrentTask.Level;
                                                task.Source = UrlSource.source;
                                                newTasks.Add(task);

                                                node.Attributes["src"].Value = GetRelativeLocation(BasePath, CurrentTask.FilePath, absUrl);
                                            }
                                        }
                                    }

                                    // Anchors are the only references that increase the depth.
                                    nodes = HtmlDoc.DocumentNode.SelectNodes("//a");
                                    if (nodes != null)
                                    foreach (HtmlAgilityPack.HtmlNode node in nodes)
                                    {
                                        if (node.Attributes.Contains("href"))
                                        {
                                            Uri absUrl = GetAbsoluteUrl(CurrentTask.Url, node.Attributes["href"].Value);
                                            if (absUrl != null)
                                            {
                                                CrawlTask task = new CrawlTask();

                                                task.Url = absUrl;
                                                task.FilePath = GetAbsoluteLocation(BasePath, absUrl);
                                                task.Level = CurrentTask.Level + 1;
                                                task.Source = UrlSource.a;
                                                newTasks.Add(task);

                                                if (CurrentTask.Level < Manager.Info.Level)
                                                    node.Attributes["href"].Value = GetRelativeLocation(BasePath, CurrentTask.FilePath, absUrl);
                                            }
                                        }
                                    }

                                    nodes = HtmlDoc.DocumentNode.SelectNodes("//img");
                                    if (nodes != null)
                                    foreach (HtmlAgilityPack.HtmlNode node in nodes)
                                    {
                                        if (node.Attributes.Contains("src"))
                                        {
                                            Uri absUrl = GetAbsoluteUrl(CurrentTask.Url, node.Attributes["src"].Value);
                                            if (absUrl != null)
                                            {
                                                CrawlTask task = new CrawlTask();

                                                task.Url = absUrl;
                                                task.FilePath = GetAbsoluteLocation(BasePath, absUrl);
                                                task.Level = CurrentTask.Level;
                                                task.Source = UrlSource.img;
                                                newTasks.Add(task);

                                                node.Attributes["src"].Value = GetRelativeLocation(BasePath, CurrentTask.FilePath, absUrl);
                                            }
                                        }
                                    }

                                    // The file may sit in a subfolder below DomainPath, which must
                                    // exist before saving.
                                    if (!Directory.Exists(Path.GetDirectoryName(CurrentTask.FilePath)))
                                        Directory.CreateDirectory(Path.GetDirectoryName(CurrentTask.FilePath));

                                    // The rewritten page is written (overwriting any earlier copy)
                                    // before its URLs are handed on.
                                    HtmlDoc.Save(CurrentTask.FilePath);

                                    // The manager decides which of these tasks are queued, using
                                    // the visited set and the depth limit.
                                    if (OnFoundNewUrls != null)
                                    { 
                                        OnFoundNewUrls(newTasks);
                                    }
                                 }
                            }
                            else
                            {
                                // Non-HTML responses and pages not parsed are copied byte for byte
                                // in 32768-byte chunks.
                                using (Stream stream = response.GetResponseStream())
                                {
                                    byte[] buffer = new byte[32768];

                                    if (!Directory.Exists(Path.GetDirectoryName(CurrentTask.FilePath)))
                                        Directory.CreateDirectory(Path.GetDirectoryName(CurrentTask.FilePath));
                                    // An existing file is kept and the body is not read;
                                    // FileMode.CreateNew throws if the file appears between this
                                    // check and the open, and that exception is logged below.
                                    if (!File.Exists(CurrentTask.FilePath))
                                        using (FileStream writer = new FileStream(CurrentTask.FilePath, FileMode.CreateNew))
                                        {
                                            int bsz;
                                            while ((bsz = stream.Read(buffer, 0, buffer.Length)) > 0)
                                                writer.Write(buffer, 0, bsz);
                                        }
                                }
                            }
                        }
                        // frees the connection for every status, saved or not
                        response.Close();
                        // Reached only when no exception occurred, so only completed tasks are
                        // marked visited.
                        if (OnCrawlTaskFinished != null)
                        {
                            OnCrawlTaskFinished(CurrentTask);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failed task is logged and the loop goes on to the next task.
                        AddLog(String.Format("{0} - Thread {1}: Crawling the page {2} is interrupted. {3}\n", DateTime.Now, Thread.CurrentThread.ManagedThreadId, CurrentTask.Url, ex.Message));
                    }
                    // This sits outside the try, so the pause also follows anchor tasks that
                    // failed.
                    if (CurrentTask.Source == UrlSource.a)
                        Thread.Sleep(Manager.Info.SleepAfterEachVisit);
                }
            }
            catch (Exception ex)
            {
                // An exception outside the inner try, such as from creating the host folder, ends
                // this worker.
                AddLog(String.Format("{0} - Thread {1} is interrupted. {2}\n", DateTime.Now, Thread.CurrentThread.ManagedThreadId, ex.Message));
            }
            finally
            {
                // Runs on every exit path, so the manager's stop count reaches MaxConnection only
                // after every thread has left Crawl.
                if (OnStoppedCrawling != null)
                {
                    OnStoppedCrawling();
                }
            }

        }
        void AddLog(String message)
        {
            if (OnLog != null)
            {
                OnLog(message);
            }
        }

        /// <summary>
        /// Resolves a link against the page URL. Returns null when the link cannot be parsed, is
        /// not http or https, or would map outside the download folder, and callers skip null
        /// results. Relative links such as "../x.png" are resolved against url.
        /// </summary>
        public static Uri GetAbsoluteUrl(Uri url, String link)
        {
            Uri absUrl = null;
            try
            {
                Uri candidate;
                if (Uri.IsWellFormedUriString(link, UriKind.Absolute))
                    candidate = new Uri(link);
                else
                    candidate = new Uri(url, link);

                // mailto:, javascript: and other links that cannot be fetched are left as written
                if (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps)
                    return null;
                // only links that map to a file under the download folder are followed
                GetAbsoluteLocation(BasePath, candidate);
                // The result of GetAbsoluteLocation above is discarded; only its exception
                // matters.
                absUrl = candidate;
            }
            catch
            {
            }

            return absUrl;
        }

        public static String GetRelativeLocation(String baseDir, String currentFileLoc, Uri destUrl)
        {
            String relativePath = "";

            String destAbsLocation = GetAbsoluteLocation(baseDir, destUrl);
            Uri currentFile = new Uri(currentFileLoc);


            relativePath = currentFile.MakeRelativeUri(new Uri(destAbsLocation)).ToString();

            return relativePath;
        }

        public static String GetAbsoluteLocation(String baseDir, Uri url)
        {
            String path = "";
            if (url.LocalPath.EndsWith("/"))
                url = new Uri(String.Format("{0}://{1}{2}", url.Scheme, url.Host, url.LocalPath + "index.htm"));

            path = System.IO.Path.Combine(baseDir, url.Host, url.LocalPath.Trim(new char[] { '/' }).Replace('/', '\\'));

            // Throws rather than returning a path, which is how GetAbsoluteUrl and
            // GetRelativeLocation reject such URLs.
            if (!IsUnderFolder(baseDir, path))
                throw new ArgumentException(String.Format("The URL {0} maps outside the download folder.", url));

            return path;
        }

        private static bool IsUnderFolder(String baseDir, String path)
        {
            // GetFullPath resolves relative parts against the current directory, and an empty
            // baseDir means the current directory itself.
            String root = System.IO.Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a folder such as C:\dl from matching C:\dl2\x.
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                root += System.IO.Path.DirectorySeparatorChar;
            String full = System.IO.Path.GetFullPath(path);
            // The comparison is ordinal and ignores case.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

    }
}
