/*
 * Checks how the spider filters and handles what it crawls. It covers include and exclude
 * regular-expression lists, the per-address Cancel flags of OnDownLoadRequest and OnEnQueue, and
 * the decoding of page bytes with the charset each response declares. It also covers the helpers
 * for hashing, path depth and domain names. CrawlWithRules runs one crawl over a fixed four-page
 * site and returns the sorted request paths, so each rule set is compared by what was actually
 * fetched.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;

namespace DataExtractor.Tests
{
    public class RuleTests
    {
        private static List<string> CrawlWithRules(string[] include, string[] exclude, List<Exception> errors)
        {
            using (TestSite site = new TestSite())
            {
                // Three links from the start page, two .html and one .png, give each rule set
                // something to keep and something to drop.
                site.Add("/", "<a href=\"/a.html\">a</a><a href=\"/b.png\">b</a><a href=\"/c.html\">c</a>");
                site.Add("/a.html", "a");
                site.Add("/b.png", "b");
                site.Add("/c.html", "c");
                EvrodorSpider spider = site.NewSpider();
                spider.IncludeRegex.AddRange(include);
                spider.ExludeRegex.AddRange(exclude);
                spider.OnDownloadError += (sender, args) => errors.Add(args.Exception);
                site.Crawl(spider);
                List<string> requests = site.Requests;
                requests.Sort(StringComparer.Ordinal);
                return requests;
            }
        }

        [Fact]
        public void IncludeAndExcludeRulesFilterLinks()
        {
            List<Exception> errors = new List<Exception>();
            // An include list keeps only matching links, and an empty include list keeps all of
            // them. An exclude match drops a link even when include also matches, as /c.html shows
            // in the third case. The start page is requested every time.
            Assert.Equal(new[] { "/", "/a.html" }, CrawlWithRules(new[] { @"a\.html$" }, new string[0], errors));
            Assert.Equal(new[] { "/", "/a.html", "/c.html" }, CrawlWithRules(new string[0], new[] { @"\.png$" }, errors));
            Assert.Equal(new[] { "/", "/a.html", "/b.png" }, CrawlWithRules(new[] { @"\.(html|png)$" }, new[] { @"c\.html$" }, errors));
            Assert.Empty(errors);

            // "(" is not a valid pattern. Every error reported through OnDownloadError is an
            // ArgumentException, and the valid pattern still lets /a.html through.
            Assert.Equal(new[] { "/", "/a.html" }, CrawlWithRules(new[] { "(", @"a\.html$" }, new string[0], errors));
            Assert.NotEmpty(errors);
            Assert.All(errors, error => Assert.IsType<ArgumentException>(error));
        }

        [Fact]
        public void CancelSkipsOnlyThatAddress()
        {
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"/a/page1.html\">1</a><a href=\"/a/b\">b</a>");
                site.Add("/a/page1.html", "<a href=\"/p2.html\">2</a>");
                site.Add("/a/b", "b");
                site.Add("/p2.html", "2");
                EvrodorSpider spider = site.NewSpider();
                // Cancelling the request for /a/b skips only that fetch; /p2.html, found on
                // another page, is still fetched.
                spider.OnDownLoadRequest += (sender, args) => args.Cancel = args.Uri.AbsolutePath == "/a/b";

                site.Crawl(spider);

                Assert.Equal(new[] { "/", "/a/page1.html", "/p2.html" }, site.Requests);
            }
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"/x.html\">x</a><a href=\"/y.html\">y</a><img src=\"/x.png\"><img src=\"/y.png\">");
                EvrodorSpider spider = site.NewSpider();
                // Cancelling in OnEnQueue keeps the /x link and image out of ProcQueue, while both
                // /y addresses go in.
                spider.OnEnQueue += (sender, args) => args.Cancel = args.Uri.AbsolutePath.StartsWith("/x");

                site.Crawl(spider);

                Assert.Equal(new[] { "/", "/y.html", "/y.png" }, TestSite.Paths(spider.ProcQueue.ToArray()));
            }
        }

        [Fact]
        public void HtmlIsDecodedWithThePageCharset()
        {
            using (TestSite site = new TestSite())
            {
                // 1500 three-byte characters make a 4500-byte utf-8 body; the exact equality below
                // checks that the whole body decodes, not just its start.
                string chinese = new string('中', 1500);
                // The gbk bytes are declared as gbk in the Content-Type, and NewSpider(true) turns
                // on the spider's automatic encoding.
                site.Add("/", Encoding.GetEncoding("gbk").GetBytes("<p>中文网页</p><a href=\"/u.html\">u</a>"), "text/html; charset=gbk");
                site.Add("/u.html", chinese);
                EvrodorSpider spider = site.NewSpider(true);
                Dictionary<string, string> html = new Dictionary<string, string>();
                spider.OnDownloadEnd += (sender, args) => html[args.Uri.AbsolutePath] = args.Html;

                site.Crawl(spider);

                Assert.Contains("中文网页", html["/"]);
                Assert.Equal(chinese, html["/u.html"]);
            }
            using (TestSite site = new TestSite())
            {
                site.Add("/", "<a href=\"/g.html\">g</a><a href=\"/u.html\">u</a>");
                site.Add("/g.html", Encoding.GetEncoding("gbk").GetBytes("中文"), "text/html; charset=gbk");
                site.Add("/u.html", "中文");
                EvrodorSpider spider = site.NewSpider(true);
                ManualResetEvent gbk_started = new ManualResetEvent(false);
                Dictionary<string, string> html = new Dictionary<string, string>();
                // The utf-8 page waits until the other thread has taken gbk for its page.
                spider.OnDownloadStart += (sender, args) =>
                {
                    // The 5000 ms timeout below lets the utf-8 download go on even if the gbk one
                    // never starts.
                    if (args.Uri.AbsolutePath == "/g.html")
                        gbk_started.Set();
                    else if (args.Uri.AbsolutePath == "/u.html")
                        gbk_started.WaitOne(5000);
                };
                spider.OnDownloadEnd += (sender, args) => { lock (html) html[args.Uri.AbsolutePath] = args.Html; };

                site.Crawl(spider, 2);

                // Both pages must decode to the same text, so the charset found for one page must
                // not carry over to the page on the other thread.
                Assert.Equal("中文", html["/g.html"]);
                Assert.Equal("中文", html["/u.html"]);
            }
        }

        [Fact]
        public void HelpersHashMeasureAndNameDomains()
        {
            EvrodorSpider spider = new EvrodorSpider();
            Assert.Equal("7a57a5a743894a0e", spider.Md5("admin"));
            // Depth counts path segments: "/" gives 1 and "/a/b/c.html" gives 3.
            Assert.Equal(1, spider.GetDeep(new Uri("http://127.0.0.1/")));
            Assert.Equal(3, spider.GetDeep(new Uri("http://127.0.0.1/a/b/c.html")));
            Assert.Equal("example.com", spider.GetDomain("http://www.example.com/x"));
            Assert.Equal("sina.com.cn", spider.GetDomain("http://news.sina.com.cn/"));
            Assert.Equal("ict.ac.cn", spider.GetDomain("http://www.ict.ac.cn/x"));
            Assert.Equal("", spider.GetDomain("not a url"));
        }
    }
}
