/*
 * Checks crawl behaviour end to end against a local TestSite. It checks which same-host links get
 * fetched and that each is fetched once. It checks that start and end events match the thread
 * count, and that a failed fetch lands in the error queue while the crawl goes on. It checks that
 * DeepFix limits path depth and that the algorithm flag switches between stack and queue order. It
 * also tests UrlQueue on its own, including its rule against duplicate entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace DataExtractor.Tests
{
    public class CrawlTests
    {
        [Fact]
        public void CrawlDownloadsEachSameHostAddressOnce()
        {
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"a/page1.html\">1</a><a href=\"#top\">top</a><a href=\"list?id=3\">q</a>"
                    + "<a href=\"http://localhost:" + site.Port + "/other.html\">other</a><img src=\"/img/x.png\">");
                site.Add("/a/page1.html", "<p>page one</p><a href=\"b\">b</a>");
                site.Add("/a/b", "<p>in b</p>");
                site.Add("/list?id=3", "<p>list</p>");
                site.Add("/img/x.png", new byte[] { 1, 2, 3 }, "image/png");
                EvrodorSpider spider = site.NewSpider();
                Dictionary<string, string> html = new Dictionary<string, string>();
                int spider_starts = 0, thread_starts = 0, thread_ends = 0;
                spider.OnSpiderStart += (sender, args) => spider_starts++;
                spider.OnThreadStart += (sender, args) => { lock (html) thread_starts++; };
                spider.OnThreadEnd += (sender, args) => { lock (html) thread_ends++; };
                spider.OnDownloadEnd += (sender, args) => { lock (html) html[args.Uri.PathAndQuery] = args.Html; };

                site.Crawl(spider, 2);

                // Each path appears once both in ProcQueue and in the server's request log, so
                // nothing is fetched twice. Sorting makes the comparison independent of which of
                // the two threads took which page.
                string[] expected = { "/", "/a/b", "/a/page1.html", "/img/x.png", "/list?id=3" };
                Assert.Equal(expected, TestSite.Paths(spider.ProcQueue.ToArray()));
                List<string> requests = site.Requests;
                requests.Sort(StringComparer.Ordinal);
                Assert.Equal(expected, requests);
                Assert.Contains("page one", html["/a/page1.html"]);
                Assert.Contains("in b", html["/a/b"]);
                // The spider starts once, but each of the 2 worker threads passed to Crawl starts
                // and ends once.
                Assert.Equal(1, spider_starts);
                Assert.Equal(2, thread_starts);
                Assert.Equal(2, thread_ends);
            }
            // Threads that find nothing to do end while others are still being started.
            for (int round = 0; round < 3; round++)
            {
                using (TestSite site = new TestSite())
                {
                    site.Add("/", "x");
                    EvrodorSpider spider = site.NewSpider();
                    spider.CollectInterval = 0;
                    int spider_ends = 0;
                    spider.OnSpiderEnd += (sender, args) => Interlocked.Increment(ref spider_ends);

                    // With 100 threads and a one-line page, most threads find nothing to fetch,
                    // yet the spider must report its end exactly once.
                    spider.Start(site.Url("/"), 100);

                    // Polls for up to 100 × 100 ms for the end event, then waits another 300 ms so
                    // that a late second OnSpiderEnd would still be counted.
                    for (int wait = 0; wait < 100 && 0 == spider_ends; wait++)
                        Thread.Sleep(100);
                    Thread.Sleep(300);
                    Assert.Equal(1, spider_ends);
                }
            }
        }

        [Fact]
        public void FailedDownloadEndsInErrorQueueAndCrawlGoesOn()
        {
            using (TestSite site = new TestSite())
            {
                // /missing.html is never added to the site, so the server answers it with 404.
                site.Add("/", "<a href=\"/missing.html\">x</a><a href=\"/ok.html\">ok</a>");
                site.Add("/ok.html", "<a href=\"/next.html\">next</a>");
                site.Add("/next.html", "next");
                EvrodorSpider spider = site.NewSpider();
                List<string> enerror = new List<string>();
                List<Exception> errors = new List<Exception>();
                spider.OnEnErrorQueue += (sender, args) => enerror.Add(args.Uri.PathAndQuery);
                spider.OnDownloadError += (sender, args) => errors.Add(args.Exception);

                site.Crawl(spider);

                // The 404 shows up once in ErrorQueue, once through OnEnErrorQueue and once as a
                // download error carrying an exception. /next.html is linked only from /ok.html,
                // so fetching it proves the crawl kept going.
                Assert.Equal(new[] { "/missing.html" }, TestSite.Paths(spider.ErrorQueue.ToArray()));
                Assert.Equal(new[] { "/missing.html" }, enerror);
                Assert.Single(errors);
                Assert.NotNull(errors[0]);
                Assert.Contains("/next.html", site.Requests);
            }
        }

        [Fact]
        public void DeepFixKeepsDeeperAddressesOut()
        {
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"/a/page1.html\">1</a><a href=\"/deep/x/y/z.html\">z</a>");
                site.Add("/a/page1.html", "one");
                site.Add("/deep/x/y/z.html", "z");
                EvrodorSpider spider = site.NewSpider();
                // GetDeep counts path segments, so /a/page1.html has depth 2 and is fetched, while
                // /deep/x/y/z.html has depth 4 and is not.
                spider.DeepFix = 2;

                site.Crawl(spider);

                Assert.Equal(new[] { "/", "/a/page1.html" }, site.Requests);
            }
        }

        [Fact]
        public void AlgorithmChoosesStackOrQueue()
        {
            foreach (bool algorithm in new[] { false, true })
            {
                using (TestSite site = new TestSite())
                {
                    site.Add("/", "<a href=\"/1.html\">1</a><a href=\"/2.html\">2</a>");
                    site.Add("/1.html", "1");
                    site.Add("/2.html", "2");

                    site.Crawl(site.NewSpider(false, algorithm));

                    // With one thread and algorithm false, links are taken last in, first out, so
                    // /2.html comes before /1.html. With true they are taken in page order.
                    string[] expected = algorithm ? new[] { "/", "/1.html", "/2.html" } : new[] { "/", "/2.html", "/1.html" };
                    Assert.Equal(expected, site.Requests);
                }
            }
        }

        [Fact]
        public void UrlQueueRefusesWaitingAddressUntilTaken()
        {
            // Enqueuing an address that is already waiting returns false and changes nothing. Once
            // that address is dequeued, it is accepted again and goes to the back. OriginUriList
            // and ToArray show only the waiting addresses.
            UrlQueue queue = new UrlQueue(true);
            Uri a = new Uri("http://127.0.0.1/a"), b = new Uri("http://127.0.0.1/b");
            Assert.True(queue.En(a));
            Assert.True(queue.En(b));
            Assert.False(queue.En(a));
            Assert.Equal(2, queue.Count);
            Assert.Equal(a, queue.Peek());
            Assert.Equal(a, queue.De());
            Assert.False(queue.Contains(a));
            Assert.Equal(new[] { b }, queue.OriginUriList);
            Assert.True(queue.En(a));
            Assert.Equal(new[] { b, a }, queue.ToArray());
            queue.Clear();
            Assert.Equal(0, queue.Count);
            Assert.Empty(queue.OriginUriList);
        }
    }
}
