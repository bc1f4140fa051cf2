/*
 * Provides a throwaway HTTP site for the spider tests. Tests register bodies and content types by
 * path and query with Add, then start a spider through Crawl or Start. The background Serve thread
 * answers each request from that table or with 404 and logs the path for Requests. Parallel test
 * runs are turned off for the assembly because each test swaps the process-wide working directory,
 * which Dispose restores before deleting the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataExtractor.Tests
{
    /// <summary>
    /// Serves pages from an HttpListener on 127.0.0.1 at a free port, records the paths asked for,
    /// and runs each test in its own empty temporary working directory.
    /// </summary>
    public class TestSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by PathAndQuery, so "/list?id=3" is a separate entry from "/list".
        /// </summary>
        private readonly Dictionary<string, byte[]> bodies = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, string> types = new Dictionary<string, string>();
        private readonly string old_directory = Directory.GetCurrentDirectory();
        private readonly List<string> requests = new List<string>();
        private readonly string work_directory = Path.Combine(Path.GetTempPath(), "spider-" + Guid.NewGuid().ToString("N"));

        public TestSite()
        {
            // Binding a TcpListener to port 0 lets the system pick a free port, which is released
            // right away so the HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Directory.CreateDirectory(work_directory);
            Directory.SetCurrentDirectory(work_directory);
        }

        public int Port { get; private set; }

        /// <summary>
        /// The paths asked for, in the order they were asked.
        /// </summary>
        public List<string> Requests
        {
            // Returns a copy taken under the lock, so callers can sort it while Serve keeps
            // appending.
            get { lock (requests) { return new List<string>(requests); } }
        }

        public void Add(string path, string html)
        {
            Add(path, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
        }

        public void Add(string path, byte[] body, string type)
        {
            bodies[path] = body;
            types[path] = type;
        }

        public Uri Url(string path)
        {
            return new Uri("http://127.0.0.1:" + Port + path);
        }

        /// <summary>
        /// Every spider writes under the relative folder out and waits 20 ms between downloads
        /// unless a test changes that.
        /// </summary>
        public EvrodorSpider NewSpider(bool auto_encoding = false, bool algorithm = false)
        {
            EvrodorSpider spider = new EvrodorSpider("out", auto_encoding, algorithm);
            spider.CollectInterval = 20;
            return spider;
        }

        /// <summary>
        /// Starts the spider at "/" and waits for OnSpiderEnd.
        /// </summary>
        public EvrodorSpider Crawl(EvrodorSpider spider, int threads = 1)
        {
            ManualResetEvent ended = new ManualResetEvent(false);
            spider.OnSpiderEnd += (sender, args) => ended.Set();
            spider.Start(Url("/"), threads);
            // Waits at most 30 s, so a spider that never ends fails the test instead of hanging
            // it.
            Assert.True(ended.WaitOne(30000), "OnSpiderEnd did not fire");
            return spider;
        }

        public static List<string> Paths(IEnumerable<Uri> uris)
        {
            List<string> paths = new List<string>();
            foreach (Uri uri in uris)
                paths.Add(uri.PathAndQuery);
            paths.Sort(StringComparer.Ordinal);
            return paths;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, which ends this thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // The path is logged before the lookup, so 404 requests appear in Requests too.
                string path = context.Request.Url.PathAndQuery;
                lock (requests)
                {
                    requests.Add(path);
                }
                byte[] body;
                if (bodies.TryGetValue(path, out body))
                {
                    context.Response.ContentType = types[path];
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener first stops Serve. The old directory is restored before the
            // delete, so the folder being removed is no longer the current one.
            listener.Close();
            Directory.SetCurrentDirectory(old_directory);
            Directory.Delete(work_directory, true);
        }
    }
}
