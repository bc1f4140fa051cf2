/*
 * Crawls web pages from one starting URI with a set of worker threads that share three UrlQueue
 * instances: pending, processed and failed. Start restores any queue files left in the queue
 * folder, seeds the pending queue and launches threads running ThreadFun. Each worker takes a URI
 * through De, which moves it straight into the processed queue, downloads it, may save it under
 * OutputPath, and decodes text responses. HtmlAgilityPack then pulls same-host href and src links
 * back into the pending queue through the include, exclude and depth filters in En. When the last
 * worker removes itself, End can write the queues to disk so a later Start resumes, and Quit stops
 * the workers through a flag plus Interrupt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using HtmlAgilityPack;

namespace DataExtractor
{
    /// <summary>
    /// Evrodor 爬虫类
    /// </summary>
    public class EvrodorSpider
    {
        /// <summary>
        /// File name ConvertFilename uses when a URL path names a directory rather than a file.
        /// </summary>
        public const string INDEX_FILE = "index.html";
        /// <summary>
        /// Milliseconds each worker sleeps after every fetch; an empty-queue wait uses three times
        /// this value.
        /// </summary>
        private int collect_interval = 3000;
        private string output_path;
        /// <summary>
        /// Pattern strings, compiled anew on every En call; these lists must not be null because En
        /// reads Count and iterates them.
        /// </summary>
        private List<string> include_regex = null;
        private List<string> exlude_regex = null;
        /// <summary>
        /// Decoding for text responses; with auto_encoding on, every worker overwrites it with the
        /// last charset a server reported.
        /// </summary>
        private Encoding page_encoding = Encoding.UTF8;
        private bool auto_encoding = false;
        /// <summary>
        /// Pending URIs; De, En and Start each lock on this object before touching it.
        /// </summary>
        private UrlQueue queue = null;
        /// <summary>
        /// URIs De has handed out, whether or not their download later succeeded; En checks it so
        /// no URI is queued twice.
        /// </summary>
        private UrlQueue proc_queue = null;
        /// <summary>
        /// URIs whose fetch threw; filled only by EnError and RestoreQueue.
        /// </summary>
        private UrlQueue error_queue = null;
        /// <summary>
        /// Running workers; the last one to remove itself through RemoveThread triggers End.
        /// </summary>
        private List<Thread> work_threads = null;
        /// <summary>
        /// Threads currently inside Thread.Sleep, kept so Quit can interrupt them.
        /// </summary>
        private List<Thread> sleep_threads = null;
        /// <summary>
        /// Read at the top of each worker loop and set only by Quit.
        /// </summary>
        private bool quit = false;
        /// <summary>
        /// Passed to each UrlQueue constructor and otherwise only stored.
        /// </summary>
        private bool algorithm = false;
        private bool is_save = false;
        /// <summary>
        /// Only positive values are acted on: En then drops any URI whose GetDeep result exceeds
        /// it.
        /// </summary>
        private int deepfix = 0;
        /// <summary>
        /// When true, every change to a queue rewrites that queue's file under the queue folder.
        /// </summary>
        private bool proc_power = false;

        public delegate void DownloadHandler(object sender, DownloadArgs args);
        public delegate void EnQueueHandler(object sender, QueueArgs args);
        public delegate void SpiderSHandler(object sender, EventArgs args);
        public delegate void ThreadHandler(object sender, ThreadArgs args);

        /// <summary>
        /// Nipusa爬虫构造函数
        /// </summary>
        public EvrodorSpider()
            : this("", false, false)
        {
        }
        /// <summary>
        /// Nipusa爬虫构造函数
        /// </summary>
        public EvrodorSpider(string output_path, bool auto_encoding, bool algorithm)
        {
            this.page_encoding = Encoding.UTF8;
            this.auto_encoding = auto_encoding;
            this.queue = new UrlQueue(algorithm);
            this.proc_queue = new UrlQueue(algorithm);
            this.error_queue = new UrlQueue(algorithm);
            this.work_threads = new List<Thread>();
            this.sleep_threads = new List<Thread>();
            this.algorithm = algorithm;
            this.collect_interval = 3000;
            // An empty path falls back to "data"; a null path throws here, so callers must pass a
            // string.
            if (output_path.Equals(""))
            {
                output_path = "data";
            }
            this.output_path = output_path;
            this.include_regex = new List<string>();
            this.exlude_regex = new List<string>();
        }
        /// <summary>
        /// 是否保证抓取队列持久性
        /// </summary>
        public bool ProcPower
        {
            get { return proc_power; }
            // This setting only controls writing the files: Start restores saved queue files
            // whenever they exist, whatever its value.
            set { proc_power = value; }
        }
        /// <summary>
        /// 抓取数据与上次抓取数据的深度比，如果大于0时最大深度为deefix,小于0 抓取的数据不能大于之前深度下的数据
        /// </summary>
        public int DeepFix
        {
            get { return deepfix; }
            // For example, DeepFix 2 admits /a/b.html (depth 2) but rejects /a/b/c.html (depth 3).
            set { deepfix = value; }
        }
        /// <summary>
        /// 获取或设置网页抓取规则
        /// </summary>
        public List<string> IncludeRegex
        {
            get { return include_regex; }
            // Returns the live list, so edits affect the next En call.
            set { include_regex = value; }
        }
        /// <summary>
        /// 获取或设置网页过滤规则
        /// </summary>
        public List<string> ExludeRegex
        {
            get { return exlude_regex; }
            set { exlude_regex = value; }
        }
        /// <summary>
        /// 获取或设置网页编码
        /// </summary>
        public Encoding PageEncoding
        {
            get { return page_encoding; }
            set { page_encoding = value; }
        }
        /// <summary>
        /// 获取工作线程列表
        /// </summary>
        public List<Thread> WorkThreads
        {
            // The live list, which RemoveThread shrinks under its own lock as workers finish.
            get { return work_threads; }
        }

        /// <summary>
        /// 获取由将要抓取的网页地址组成待抓取队列
        /// </summary>
        public UrlQueue Queue
        {
            get { return queue; }
        }
        /// <summary>
        /// 获取由已经抓取的地址组成的队列
        /// </summary>
        public UrlQueue ProcQueue
        {
            get { return proc_queue; }
        }
        /// <summary>
        /// 获取由抓取失败的地址组成的队列
        /// </summary>
        public UrlQueue ErrorQueue
        {
            get { return error_queue; }
        }
        /// <summary>
        /// 获取或设置爬虫线程之间的抓取间隔
        /// </summary>
        public int CollectInterval
        {
            get { return collect_interval; }
            // Read at every sleep, so a change applies from the next pause on.
            set { collect_interval = value; }
        }

        /// <summary>
        /// 获取或设置是否保存已抓取网页
        /// </summary>
        public bool IsSave
        {
            get { return is_save; }
            // Even when false, ConvertFilename still runs for each page and creates its directory
            // tree.
            set { is_save = value; }
        }
        /// <summary>
        /// 获取或设置已抓取文件的保存目录
        /// </summary>
        public string OutputPath
        {
            // ConvertFilename treats an empty value as "data".
            get { return output_path; }
            set { output_path = value; }
        }
        /// <summary>
        /// 爬虫启动事件
        /// </summary>
        public event SpiderSHandler OnSpiderStart;

        /// <summary>
        /// 爬虫结束事件
        /// </summary>
        public event SpiderSHandler OnSpiderEnd;
        /// <summary>
        /// 线程启动事件
        /// </summary>
        public event ThreadHandler OnThreadStart;
        /// <summary>
        /// 线程结束事件
        /// </summary>
        public event ThreadHandler OnThreadEnd;
        /// <summary>
        /// 线程挂起事件
        /// </summary>
        public event ThreadHandler OnThreadSleep;
        /// <summary>
        /// 正式下载网页内容前触发事件
        /// </summary>
        public event DownloadHandler OnDownLoadRequest;
        /// <summary>
        /// 开始下载网页内容时触发事件
        /// </summary>
        public event DownloadHandler OnDownloadStart;
        /// <summary>
        /// 下载网页内容过程中触发事件
        /// </summary>
        public event DownloadHandler OnDownloading;
        /// <summary>
        /// 结束下载网页内容时触发事件
        /// </summary>
        public event DownloadHandler OnDownloadEnd;
        /// <summary>
        /// 下载网页内容发生错误时触发事件
        /// </summary>
        public event DownloadHandler OnDownloadError;
        /// <summary>
        /// 抓取队列添加一个网页地址时触发事件
        /// </summary>
        public event EnQueueHandler OnEnQueue;
        /// <summary>
        /// 已抓取队列添加一个网页地址时触发事件
        /// </summary>
        public event EnQueueHandler OnEnProcQueue;
        /// <summary>
        /// 抓取失败队列添加一个网页地址时触发事件
        /// </summary>
        public event EnQueueHandler OnEnErrorQueue;
        /// <summary>
        /// 出去队列
        /// </summary>
        /// <returns></returns>
        private Uri De()
        {
            // Holds the pending-queue lock while taking the processed-queue lock inside EnProc; no
            // method here takes them in the other order.
            lock (this.queue)
            {
                if (queue.Count > 0)
                {
                    Uri item = queue.De();
                    // The URI is marked processed before it is fetched, so a link to it found by
                    // another worker during the download is already rejected by En.
                    EnProc(item);
                    if (proc_power)
                    {
                        // Rewritten under the lock so the file matches the queue after this
                        // removal.
                        SaveQueue(queue, "queue.txt");
                    }
                    return item;
                }
            }
            // A null result is what ThreadFun counts as an empty poll.
            return null;
        }
        //保存队列
        private void SaveQueue(UrlQueue queue, string filename)
        {
            // Each call rewrites the whole file from the current list. The path is relative to the
            // working directory, and the queue folder is created there when it is missing.
            Directory.CreateDirectory("queue");
            using (StreamWriter sw = new StreamWriter(Path.Combine("queue", filename)))
            {
                foreach (Uri uri in queue.OriginUriList)
                {
                    // One absolute URI per line, the form RestoreQueue parses back with new Uri.
                    sw.WriteLine(uri.ToString());
                }
            }
        }
        //恢复队列
        private void RestoreQueue(string filename, int target_queue)
        {
            // ReadAllLines throws if the file is missing; Start calls this only after checking
            // that it exists.
            string[] lines = System.IO.File.ReadAllLines(Path.Combine("queue", filename));
            foreach (string url in lines)
            {
                switch (target_queue)
                {
                    // 1 (queue) goes through En, so restored URLs are filtered again by the current
                    // rules and depth. 2 (error_queue) and 3 (proc_queue) are added as they are. A
                    // line that is not an absolute URI makes new Uri throw out of Start before any
                    // thread begins.
                    case 1: En(new Uri(url));
                        break;
                    case 2: EnError(new Uri(url));
                        break;
                    case 3: EnProc(new Uri(url));
                        break;
                }
            }

        }
        //进入已处理队列
        private void EnProc(Uri item)
        {
            lock (this.proc_queue)
            {
                // Duplicates are ignored, so adding an already processed URI neither grows the
                // list nor rewrites the file.
                if (!proc_queue.Contains(item))
                {
                    proc_queue.En(item);
                    if (proc_power)
                    {
                        SaveQueue(proc_queue, "proc_queue.txt");
                    }
                }
            }
        }
        //进入错误队列
        private void EnError(Uri item)
        {
            lock (this.error_queue)
            {
                // Duplicates are ignored here too, so a URI that fails twice is recorded once.
                if (!error_queue.Contains(item))
                {
                    error_queue.En(item);
                    if (proc_power)
                    {
                        SaveQueue(error_queue, "error_queue.txt");
                    }
                }
            }
        }
        /// <summary>
        /// 进入等待队列
        /// </summary>
        /// <param name="item"></param>
        private Exception En(Uri item)
        {
            if (item.ToString().IndexOf("#") > -1)
            {
                return null;
            }
            // Holds the last exception from a bad pattern; that pattern just counts as not
            // matching and the rest are still tried.
            Exception reException = null;
            lock (this.queue)
            {
                bool flag = true;
                // Filter rule: with no include rules every URL passes them; once any include rule
                // exists, a URL must match one. An exclude match then rejects it either way.
                if (0 != include_regex.Count) flag = false;
                foreach (string pattern in include_regex)
                {
                    try
                    {
                        if (new Regex(pattern).IsMatch(item.ToString()))
                        {
                            flag = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {

                        reException = ex;
                    }
                }
                foreach (string pattern in exlude_regex)
                {
                    try
                    {
                        if (new Regex(pattern).IsMatch(item.ToString()))
                        {
                            flag = false;

                            break;
                        }
                    }
                    catch (Exception ex)
                    {

                        reException = ex;
                    }
                }
                if (flag)
                {
                    // A URI already pending or already handed out by De, including ones that
                    // failed, is skipped, so no page is fetched twice in one run.
                    if (!queue.Contains(item))
                    {
                        if (!proc_queue.Contains(item))
                        {
                            //先免验证 当深度不大于控制深度
                            if (deepfix > 0)
                            {
                                // Depth comes from GetDeep; for example "/a/b/c.html" has depth 3.
                                if (GetDeep(item) > deepfix) flag = false;
                            }
                            if (flag) //深度判断
                            {
                                queue.En(item);
                                if (proc_power)
                                {
                                    SaveQueue(queue, "queue.txt");
                                }
                            }

                        }
                    }
                }
            }
            // A pattern error is returned even when the URI was still queued, since a bad pattern
            // affects only its own test.
            return reException;
        }
        /// <summary>
        /// 移除工作线程
        /// </summary>
        /// <param name="thread_name"></param>
        private void RemoveThread(string thread_name)
        {
            lock (this.work_threads)
            {
                // The loop breaks straight after Remove because continuing a foreach over a list
                // it has just changed would throw.
                foreach (Thread t in work_threads)
                {
                    if (t.Name == thread_name)
                    {
                        work_threads.Remove(t);
                        break;

                    }
                }
                // End runs once the list empties, still under this lock, on the thread of the last
                // worker to finish.
                if (work_threads.Count < 1)
                {
                    this.End();
                }
            }
        }

        /// <summary>
        /// 移除挂起任务
        /// </summary>
        /// <param name="thread_name"></param>
        private void RemoveSleepThread(string thread_name)
        {
            lock (this.sleep_threads)
            {
                // Breaks after the first match for the same reason as RemoveThread.
                foreach (Thread t in sleep_threads)
                {
                    if (t.Name == thread_name)
                    {
                        sleep_threads.Remove(t);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 转换为绝对URL
        /// </summary>
        /// <param name="base_uri">url基目录</param>
        /// <param name="relative_url">相对url路径</param>
        /// <returns></returns>
        private Uri RegularLink(Uri base_uri, string relative_url)
        {
            Uri url_link = null;
            if (-1 != relative_url.IndexOf("://"))
            {
                if (relative_url.StartsWith("http://"))
                {
                    try
                    {
                        url_link = new Uri(relative_url);
                    }
                    catch
                    {
                    }
                }
            }
            if (!(-1 == relative_url.IndexOf("..") && false == relative_url.StartsWith("/") && relative_url.StartsWith("http://")))
            {
                try
                {
                    url_link = new Uri(base_uri, relative_url);
                }
                catch
                {
                }
            }
            return url_link;
        }
        private string ConvertFilename(Uri uri)
        {
            // Creates the per-host folder under the output root, such as data/h for host h.
            string path = (output_path.Equals("") ? "data" : output_path) + Path.DirectorySeparatorChar + uri.Host;
            Directory.CreateDirectory(path);
            if (path[path.Length - 1] != Path.DirectorySeparatorChar) path += Path.DirectorySeparatorChar;
            // The query is removed here and added back below in file-name form.
            string file_name = uri.PathAndQuery;
            int query_mask = file_name.IndexOf("?");
            if (-1 != query_mask)
                file_name = file_name.Substring(0, query_mask);
            int last_slash = file_name.LastIndexOf('/');
            int last_dot = file_name.LastIndexOf('.');
            // A last segment without a dot is treated as a directory: "/a/b" becomes
            // "/a/b/index.html", while "/a/page.html" and "/a/" are left unchanged.
            if (file_name[file_name.Length - 1] != '/')
            {
                if (last_slash > last_dot)
                    file_name += "/" + INDEX_FILE;
            }
            last_slash = file_name.LastIndexOf('/');
            string path_file = "";
            if (-1 != last_slash)
            {
                // Splits the path into its directory part, which keeps the trailing slash, and its
                // file name.
                path_file = file_name.Substring(1 + last_slash);
                file_name = file_name.Substring(0, 1 + last_slash);
                if (-1 != uri.ToString().IndexOf("?"))
                {
                    path_file = path_file + "WEN" + ToFileNamePart(uri.ToString().Substring(uri.ToString().IndexOf("?") + 1)) + ".html";
                }
                // A path ending in '/', such as the root "/", saves to index.html in that
                // directory.
                if (path_file.Equals(""))
                    path_file = INDEX_FILE;
            }
            // Walks the directory part one segment at a time, creating each level: for "/a/b/" it
            // creates data/h/a and then data/h/a/b, and stops when no further '/' is found.
            for (int i = 1, j; ; i = j + 1)
            {
                j = file_name.IndexOf('/', i);
                if (-1 != j)
                {
                    string dir = file_name.Substring(i, j - i);
                    path += dir;
                    path += Path.DirectorySeparatorChar;
                    Directory.CreateDirectory(path);
                }
                else
                {
                    break;
                }
            }
            path += path_file;
            return path;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_', so "a=1&amp;b=x/y"
        /// becomes "a=1&amp;b=x_y".
        /// </summary>
        private static string ToFileNamePart(string text)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// 转为Md5
        /// </summary>
        /// <param name="str">原始字符</param>
        public string Md5(string str)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] bt = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
            // Takes bytes 4 to 11 of the 16-byte digest, giving 16 lowercase hex characters with
            // no dashes.
            return BitConverter.ToString(bt, 4, 8).ToLower().Replace("-", "");
        }

        /// <summary>
        /// 获取url深度
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public int GetDeep(Uri uri)
        {
            // Counts path segments after splitting on '/': "/a/b.html" splits into "", "a",
            // "b.html", giving depth 2, "/" gives 1 and "/a/b/" gives 3.
            return uri.AbsolutePath.Split('/').Length - 1;

        }

        public string GetDomain(string url)
        {
            string domain;//原始字符串
            Uri item;
            try
            {
                item = new Uri(url);
                // The added space marks the end of the host so that a suffix only matches there.
                domain = item.Host + " ";
            }
            catch
            {
                // A string that is not an absolute URI yields an empty string.
                return "";
            }
            string[] suffixes = {
    ".com.cn",".edu.cn",".net.cn",".org.cn",".co.jp",".gov.cn",".co.uk",".ac.cn",
    ".edu",".tv",".info",".com",".ac",".ag",".am",".at",".be",".biz",".bz",".cc",
    ".cn",".com",
    ".de",".es",".eu",".fm",".gs",".hk",".in",".info",".io",".it",".jp",".la",
    ".md",".ms",".name",".net",".nl",".nu",".org",".pl",
    ".ru",".sc",".se",".sg",".sh",".tc",".tk",".tv",".tw",".us",".co",".uk",".vc",".vg",".ws",
    ".il",".li",".nz"

  };//定义所有顶级域名
            // Compound suffixes come first in the list, so ".com.cn" is tried and removed before
            // ".cn" could match.
            foreach (string suffix in suffixes)
            {
                string suffix_at_end = suffix + " ";//后面要加一空格，只匹配位于主机名末尾的顶级域名
                if (domain.IndexOf(suffix_at_end) != -1) //当检查到一级域名时，将原字符串所有含有一级域名的替换为空。
                {
                    domain = domain.Replace(suffix_at_end, string.Empty); //此时原始字符变为www.dns.microsoft.
                    break;
                }
            }

            int position = domain.LastIndexOf(".");
            domain = item.Host.Substring(position + 1);

            return domain; //最后剩下的应该是主域名了
        }

        private void ThreadFun()
        {

            // Start names threads "1", "2" and so on; RemoveThread and RemoveSleepThread find this
            // thread by that name.
            string current_thread_name = Thread.CurrentThread.Name;
            if (null != this.OnThreadStart)
                OnThreadStart(this, new ThreadArgs(current_thread_name));

            int empty_polls = 0;
            while (!quit)
            {
                Uri uri = De();
                if (null != uri)
                {
                    HttpWebResponse webres = null;
                    Stream stream = null;
                    Stream write_stream = null;
                    DownloadArgs e = new DownloadArgs();
                    e.ThreadName = current_thread_name;
                    e.Uri = uri;
                    bool htmlFlag = false;
                    try
                    {
                        if (null != OnDownLoadRequest)
                            OnDownLoadRequest(this, e);
                        // A cancelled URI stays in the processed queue, so it is not retried, and
                        // the pause is skipped because continue jumps to the next loop pass.
                        if (e.Cancel)
                            continue; //这里不考虑下载失败的情况
                        // The cast throws for schemes whose request type is not HttpWebRequest,
                        // which sends that URI to the error queue.
                        HttpWebRequest webreq = (HttpWebRequest)HttpWebRequest.Create(uri);
                        // A null proxy makes the request bypass any system default proxy.
                        webreq.Proxy = null;
                        webreq.Accept = "*/*";
                        webreq.Method = "GET";
                        webreq.UserAgent = @"Baiduspider+(+http://www.baidu.com/search/spider.htm)";
                        webreq.Referer = uri.ToString();
                        // 50 seconds each: Timeout bounds GetResponse, and ReadWriteTimeout bounds
                        // every stream read; going past either raises a WebException and the URI
                        // is recorded as failed.
                        webreq.ReadWriteTimeout = 50000;
                        webreq.Timeout = 50000;
                        // GetResponse throws a WebException for error statuses such as 404, which
                        // routes the URI to the error queue.
                        webres = (HttpWebResponse)webreq.GetResponse();
                        e.ContentLength = webres.ContentLength;
                        e.ContentType = webres.ContentType;
                        Encoding encoding = page_encoding;
                        if (auto_encoding)//如果允许自动设置编码
                        {
                            string content_type = e.ContentType.ToLower();
                            if (-1 != content_type.IndexOf("charset"))
                            {
                                // Adding 8 skips "charset=", so "text/html; charset=gbk" gives
                                // "gbk". The page is decoded with it, and it also becomes
                                // PageEncoding for later pages that name no charset. An unknown
                                // name makes GetEncoding throw, which sends the URL to the error
                                // queue.
                                string charset = content_type.Substring(content_type.IndexOf("charset") + 8);
                                page_encoding = encoding = Encoding.GetEncoding(charset);
                            }
                        }
                        if (null != OnDownloadStart)
                            OnDownloadStart(this, e);
                        if (webres.ContentType.ToLower().StartsWith("text/"))
                            htmlFlag = true;

                        stream = webres.GetResponseStream();
                        long download_length = 0;
                        byte[] buffer = new byte[1024];
                        // Sized for the most characters 1024 bytes can decode to, so GetChars
                        // cannot overflow it.
                        char[] chars = new char[encoding.GetMaxCharCount(buffer.Length)];
                        // A Decoder keeps state between reads, so a multi-byte character split
                        // across two 1024-byte chunks still decodes correctly.
                        Decoder decoder = encoding.GetDecoder();
                        StringBuilder sb = new StringBuilder();
                        // Named from ResponseUri, the address after any redirect, while links
                        // below are resolved against the requested uri.
                        string filename = ConvertFilename(webres.ResponseUri);
                        e.SaveFilename = filename;
                        if (is_save)
                            write_stream = File.Create(filename); //创建本地文件
                        int current_read_len;
                        do
                        {
                            // Read returns 0 only at the end of the stream, which ends the loop.
                            current_read_len = stream.Read(buffer, 0, buffer.Length);
                            if (current_read_len > 0)
                            {
                                if (!htmlFlag)
                                {
                                    if (is_save)
                                        write_stream.Write(buffer, 0, current_read_len);
                                }
                                else
                                {
                                    if (is_save)
                                        write_stream.Write(buffer, 0, current_read_len);
                                    sb.Append(chars, 0, decoder.GetChars(buffer, 0, current_read_len, chars, 0));
                                }
                                download_length += current_read_len;
                                if (null != OnDownloading)
                                {
                                    // Cumulative byte count; ContentLength is -1 when the server
                                    // sent no length, so handlers cannot always compute a
                                    // percentage.
                                    e.DownloadLength = download_length;
                                    OnDownloading(this, e); 
                                }
                            }
                            
                        } while (current_read_len > 0);
                        // Closed here so the file is complete before OnDownloadEnd handlers run;
                        // the second Close in finally then has no further effect.
                        if (null != write_stream)
                            write_stream.Close(); //关闭本地文件
                        e.Html = sb.ToString();
                        if (null != OnDownloadEnd)
                            OnDownloadEnd(this, e);
                        // For non-text responses the text is empty, and SelectNodes returns null
                        // when nothing matches, hence the null checks.
                        HtmlDocument htmlDoc = new HtmlDocument();
                        htmlDoc.LoadHtml(sb.ToString());
                        HtmlNodeCollection htmlNodeCollection = htmlDoc.DocumentNode.SelectNodes("//a[@href]");
                        if (null != htmlNodeCollection)
                        {
                            foreach (HtmlNode htmlNode in htmlNodeCollection)
                            {
                                Uri uri_link = RegularLink(uri, htmlNode.Attributes["href"].Value);
                                if ((null != uri_link) && (uri_link.Host == uri.Host))
                                {
                                    QueueArgs qe = new QueueArgs(uri_link);
                                    if (null != OnEnQueue)
                                        OnEnQueue(this, qe);
                                    // A handler that sets Cancel drops the link before any filter
                                    // runs.
                                    if (!qe.Cancel)
                                    {
                                        // A returned exception is a bad pattern, reported through
                                        // the page's own DownloadArgs; the page still counts as
                                        // fetched successfully.
                                        Exception ex = En(uri_link);
                                        if (null != ex)
                                        {
                                            if (null != OnDownloadError)
                                            {
                                                e.Exception = ex;
                                                OnDownloadError(this, e);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // src attributes of any element, such as images and scripts, feed the same
                        // queue, so those resources are fetched and saved like pages.
                        htmlNodeCollection = htmlDoc.DocumentNode.SelectNodes("//@src");
                        if (null != htmlNodeCollection)
                        {
                            foreach (HtmlNode htmlNode in htmlNodeCollection)
                            {
                                Uri uri_link = RegularLink(uri, htmlNode.Attributes["src"].Value);
                                if ((null != uri_link) && (uri_link.Host == uri.Host))
                                {
                                    QueueArgs qe = new QueueArgs(uri_link);
                                    if (null != OnEnQueue)
                                        OnEnQueue(this, qe);
                                    // A cancelled link is treated the same as one that caused no
                                    // error.
                                    Exception ex = qe.Cancel ? null : En(uri_link);
                                    if (null != ex)
                                    {
                                        if (null != OnDownloadError)
                                        {
                                            e.Exception = ex;
                                            OnDownloadError(this, e);
                                        }
                                    }
                                }
                            }
                        }
                        if (null != OnEnProcQueue)
                            OnEnProcQueue(this, new QueueArgs(uri));
                        // EnProc ignores duplicates, so a URI that De has already recorded is left
                        // as it is.
                        EnProc(uri);

                    }
                    catch (Exception ex)
                    {
                        // Any exception from the try block lands here, including ones thrown by
                        // event handlers, and the URI ends up in both the processed and the error
                        // queue.
                        if (null != OnEnErrorQueue)
                            OnEnErrorQueue(this, new QueueArgs(uri));
                        EnError(uri);
                        if (null != OnDownloadError)
                        {
                            e.Exception = ex;
                            OnDownloadError(this, e);
                        }
                    }
                    finally
                    {
                        // Runs on every path, including the continue after a cancel, closing
                        // whatever was opened in reverse order.
                        if (null != write_stream)
                            write_stream.Close();
                        if (null != stream)
                            stream.Close();
                        if (null != webres)
                            webres.Close();
                    }

                    // The pause follows every fetched URI, whether the fetch succeeded or failed.
                    if (null != OnThreadSleep)
                        OnThreadSleep(this, new ThreadArgs(current_thread_name));

                    try
                    {
                        // Registering lets Quit interrupt the sleep; the resulting
                        // ThreadInterruptedException lands in the empty catch and the loop then
                        // sees quit.
                        lock (sleep_threads)
                            sleep_threads.Add(Thread.CurrentThread);
                        Thread.Sleep(collect_interval);
                        RemoveSleepThread(current_thread_name);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // empty_polls counts every empty poll over the thread's life and is never
                    // reset, so the fourth empty poll ends the thread. With the default 3000 ms
                    // interval that is at most 27 s of idle waiting.
                    empty_polls += 1;
                    if (empty_polls <= 3)
                    {
                        if (null != OnThreadSleep)
                            OnThreadSleep(this, new ThreadArgs(current_thread_name));

                        try
                        {
                            lock (sleep_threads)
                                sleep_threads.Add(Thread.CurrentThread);
                            // The longer wait gives other workers time to add links found on pages
                            // still downloading.
                            Thread.Sleep(collect_interval * 3);
                            RemoveSleepThread(current_thread_name);
                        }
                        catch
                        {
                        }
                    }
                    else
                        break;
                }
            }
            // Raised before RemoveThread, so for the last worker OnThreadEnd comes before
            // OnSpiderEnd.
            if (null != OnThreadEnd)
                OnThreadEnd(this, new ThreadArgs(current_thread_name));

            // May run End if this was the last worker.
            RemoveThread(current_thread_name);
        }
        /// <summary>
        /// 启动爬虫
        /// </summary>
        /// <param name="enterUri"></param>
        /// <param name="thread_count"></param>
        public void Start(Uri enterUri, int thread_count)
        {
            // The processed and error queues are restored before the pending one, so that
            // restoring the pending file through En drops any URI already processed. Each file is
            // deleted once read; with ProcPower on it is written again as the queues change.
            if (System.IO.File.Exists(Path.Combine("queue", "proc_queue.txt")))
            {
                //恢复proc_queue队列
                RestoreQueue("proc_queue.txt", 3);
                System.IO.File.Delete(Path.Combine("queue", "proc_queue.txt"));
            }
            if (System.IO.File.Exists(Path.Combine("queue", "error_queue.txt")))
            {
                //恢复error_queue队列
                RestoreQueue("error_queue.txt", 2);
                System.IO.File.Delete(Path.Combine("queue", "error_queue.txt"));
            }
            if (System.IO.File.Exists(Path.Combine("queue", "queue.txt")))
            {
                //恢复queue队列
                RestoreQueue("queue.txt", 1);
                System.IO.File.Delete(Path.Combine("queue", "queue.txt"));
            }
            lock (queue)
            {
                // The entry URI goes in directly, skipping the filters and the processed check, so
                // it is fetched even if it was processed in an earlier run.
                queue.En(enterUri);
            }
            if (null != OnSpiderStart)
                OnSpiderStart(this, new EventArgs());
            // The lock keeps a thread that ends early from leaving the list, or calling End,
            // before every thread is in it.
            lock (work_threads)
            {
                // With thread_count 0 no worker starts, so End and OnSpiderEnd never run.
                for (int i = 0; i < thread_count; i++)
                {
                    Thread newThread = new Thread(new ThreadStart(ThreadFun));
                    newThread.Name = (1 + i).ToString();
                    work_threads.Add(newThread);
                    newThread.Start();
                }
            }
        }
        /// <summary>
        /// 退出爬虫
        /// </summary>
        public void Quit()
        {
            // Workers check the flag only at the top of their loop, so a download already in
            // progress finishes first.
            quit = true;
            lock (sleep_threads)
            {
                foreach (Thread t in sleep_threads)
                {
                    // Only threads already blocked are interrupted; one still on its way into
                    // Sleep wakes after its full interval and then sees the flag.
                    if (t.ThreadState == ThreadState.WaitSleepJoin)
                    {
                        t.Interrupt();
                    }
                }
            }
        }

        /// <summary>
        /// 停止爬虫的事件
        /// </summary>
        private void End()
        {
            // Without ProcPower only OnSpiderEnd fires. With it, each queue is written if it holds
            // URIs and its file is deleted if it is empty, so the next Start restores exactly what
            // was left.
            if (proc_power)
            {
                if (proc_queue.Count > 0)//已处理队列中有网页
                    SaveQueue(proc_queue, "proc_queue.txt");
                else
                {
                    //删除已经处理于该目录下的队列
                    if (System.IO.File.Exists(Path.Combine("queue", "proc_queue.txt")))
                    {

                        System.IO.File.Delete(Path.Combine("queue", "proc_queue.txt"));
                    }
                }
                if (error_queue.Count > 0)//错误队列中有抓取失败的网页
                    SaveQueue(error_queue, "error_queue.txt");
                else
                {
                    //删除已经处理于该目录下的队列
                    if (System.IO.File.Exists(Path.Combine("queue", "error_queue.txt")))
                    {

                        System.IO.File.Delete(Path.Combine("queue", "error_queue.txt"));
                    }
                }
                if (queue.Count > 0)//未处理队列中有未抓取的网页
                    SaveQueue(queue, "queue.txt");
                else
                {
                    //删除已经处理于该目录下的队列
                    if (System.IO.File.Exists(Path.Combine("queue", "queue.txt")))
                    {

                        System.IO.File.Delete(Path.Combine("queue", "queue.txt"));
                    }
                }
            }
            if (null != OnSpiderEnd)
                OnSpiderEnd(this, new EventArgs());
        }

    }
}
