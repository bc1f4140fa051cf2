/*
 * Checks what the spider writes to disk. With IsSave set, it writes page files under its output
 * folder. With ProcPower set, it writes text files under queue listing processed, failed and
 * waiting addresses, and a later spider can resume from them. QueueFile reads one of those files
 * into sorted paths. Every test runs in a fresh working directory from TestSite, so relative
 * folders such as out and queue resolve there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace DataExtractor.Tests
{
    public class SaveTests
    {
        private static List<string> QueueFile(string name)
        {
            // Each line must parse as an absolute Uri; the paths are sorted so that the file's
            // line order does not matter.
            return TestSite.Paths(Array.ConvertAll(File.ReadAllLines(Path.Combine("queue", name)), line => new Uri(line)));
        }

        [Fact]
        public void IsSaveWritesPagesUnderOutputPath()
        {
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"a/page1.html\">1</a><a href=\"a/b\">b</a><a href=\"list?id=3\">q</a>");
                site.Add("/a/page1.html", "<p>page one</p>");
                site.Add("/a/b", "b");
                site.Add("/list?id=3", "list");
                EvrodorSpider spider = site.NewSpider();
                spider.IsSave = true;
                List<string> saved = new List<string>();
                spider.OnDownloadEnd += (sender, args) => saved.Add(args.SaveFilename);

                site.Crawl(spider);

                // Pages land under out/<host>. A path ending in a file name keeps that name, while
                // / and the directory-like /a/b become index.html inside a folder.
                string host = Path.Combine("out", "127.0.0.1");
                Assert.True(File.Exists(Path.Combine(host, "index.html")));
                Assert.Equal("<p>page one</p>", File.ReadAllText(Path.Combine(host, "a", "page1.html")));
                Assert.True(File.Exists(Path.Combine(host, "a", "b", "index.html")));
                // The query is folded into the file name, so /list?id=3 is saved as
                // list/index.htmlWENid=3.html.
                Assert.True(File.Exists(Path.Combine(host, "list", "index.htmlWENid=3.html")));
                // There are four downloads and four reported names, and each SaveFilename exists
                // on disk.
                Assert.Equal(4, saved.Count);
                Assert.All(saved, name => Assert.True(File.Exists(name), name));
            }
        }

        [Fact]
        public void ProcPowerResumesWithoutFetchingDonePages()
        {
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"/a.html\">a</a><a href=\"/missing.html\">m</a>");
                site.Add("/a.html", "a");
                EvrodorSpider first = site.NewSpider();
                first.ProcPower = true;
                site.Crawl(first);
                // The first run records all three addresses as processed and the 404 address as
                // failed.
                Assert.Equal(new[] { "/", "/a.html", "/missing.html" }, QueueFile("proc_queue.txt"));
                Assert.Equal(new[] { "/missing.html" }, QueueFile("error_queue.txt"));
                int before = site.Requests.Count;

                // A second spider reading the same files fetches only the start page again.
                // /a.html is skipped as already done, and /missing.html is back in ErrorQueue
                // without a new request.
                EvrodorSpider second = site.NewSpider();
                second.ProcPower = true;
                site.Crawl(second);

                Assert.Equal(new[] { "/" }, site.Requests.GetRange(before, site.Requests.Count - before));
                Assert.Equal(new[] { "/missing.html" }, TestSite.Paths(second.ErrorQueue.ToArray()));
            }
        }

        [Fact]
        public void QuitEndsCrawlAndKeepsWaitingAddresses()
        {
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"/1.html\">1</a><a href=\"/2.html\">2</a>");
                site.Add("/1.html", "1");
                site.Add("/2.html", "2");
                EvrodorSpider spider = site.NewSpider();
                spider.ProcPower = true;
                // A 2 s interval leaves a window after the first page in which the single thread
                // sleeps while both links still wait.
                spider.CollectInterval = 2000;
                ManualResetEvent asleep = new ManualResetEvent(false), ended = new ManualResetEvent(false);
                spider.OnThreadSleep += (sender, args) => asleep.Set();
                spider.OnSpiderEnd += (sender, args) => ended.Set();
                spider.Start(site.Url("/"), 1);
                Assert.True(asleep.WaitOne(10000));
                // The extra 200 ms makes Quit arrive during that sleep.
                Thread.Sleep(200);

                spider.Quit();

                Assert.True(ended.WaitOne(10000));
                // Only the start page was fetched, and the two waiting links were written to
                // queue.txt. The next ProcPower spider below picks them up and fetches them.
                Assert.Equal(new[] { "/" }, site.Requests);
                Assert.Equal(new[] { "/1.html", "/2.html" }, QueueFile("queue.txt"));

                EvrodorSpider next = site.NewSpider();
                next.ProcPower = true;
                site.Crawl(next);
                Assert.Contains("/1.html", site.Requests);
                Assert.Contains("/2.html", site.Requests);
            }
            // Quit while many threads go to sleep and wake up.
            for (int round = 0; round < 3; round++)
            {
                using (TestSite site = new TestSite())
                {
                    StringBuilder links = new StringBuilder();
                    for (int i = 0; i < 500; i++)
                    {
                        links.Append("<a href=\"/" + i + ".html\">x</a>");
                        site.Add("/" + i + ".html", "x");
                    }
                    site.Add("/", links.ToString());
                    EvrodorSpider spider = site.NewSpider();
                    // 40 threads with a 1 ms interval over 500 pages keep threads sleeping and
                    // waking. Quit comes once 100 requests are logged, or earlier if the crawl
                    // ends first, and the spider must end within 30 s.
                    spider.CollectInterval = 1;
                    ManualResetEvent ended = new ManualResetEvent(false);
                    spider.OnSpiderEnd += (sender, args) => ended.Set();
                    spider.Start(site.Url("/"), 40);
                    while (site.Requests.Count < 100 && !ended.WaitOne(10))
                    {
                    }

                    spider.Quit();

                    Assert.True(ended.WaitOne(30000));
                }
            }
        }
    }
}
