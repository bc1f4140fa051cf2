/*
 * Runs the spider from the command line. It reads the start address and, optionally, the thread
 * count, output folder and pause between downloads. It wires the spider's events to console
 * output, starts the crawl and blocks on an event that only the spider-end handler sets. It then
 * prints the sizes of the processed and failed queues. Ctrl+C asks the spider to quit rather than
 * ending the process.
 */
using System;
using System.Threading;
using DataExtractor;

namespace DataExtractor.Example
{
    /// <summary>
    /// 示例：example URL [threads] [output folder] [interval ms]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: example URL [threads] [output folder] [interval ms]");
                return 1;
            }
            int threads = args.Length > 1 ? int.Parse(args[1]) : 1;
            EvrodorSpider spider = new EvrodorSpider(args.Length > 2 ? args[2] : "", false, false);
            spider.IsSave = true;
            if (args.Length > 3)
                spider.CollectInterval = int.Parse(args[3]);
            ManualResetEvent ended = new ManualResetEvent(false);
            spider.OnDownloadEnd += (sender, e) => Console.WriteLine("saved {0} {1}", e.Uri, e.SaveFilename);
            spider.OnDownloadError += (sender, e) => Console.WriteLine("error {0} {1}", e.Uri, e.Exception.Message);
            spider.OnThreadEnd += (sender, e) => Console.WriteLine("thread {0} ended", e.ThreadName);
            spider.OnSpiderEnd += (sender, e) => ended.Set();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default Ctrl+C handling keeps the process alive, so Quit can wind
                // the crawl down and OnSpiderEnd can release the wait below.
                e.Cancel = true;
                spider.Quit();
            };
            spider.Start(new Uri(args[0]), threads);
            // The crawl runs on the spider's own threads; this wait holds Main until OnSpiderEnd
            // fires.
            ended.WaitOne();
            Console.WriteLine("done {0}, failed {1}", spider.ProcQueue.Count, spider.ErrorQueue.Count);
            return 0;
        }
    }
}
