/*
 * Defines event-argument types that carry a thread name, details of a download, and a URI with a
 * cancel flag, plus UrlQueue, which holds pending URIs. UrlQueue keeps the URIs in either a stack
 * (last in, first out) or a queue (first in, first out), chosen once at construction. It also
 * keeps a parallel list of the URIs it currently holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataExtractor
{
    public class ThreadArgs : EventArgs
    {
        private string threadName;

        public ThreadArgs(string threadName)
        {
            this.threadName = threadName;
        }

        public string ThreadName { get { return threadName; } }
    }

    public class DownloadArgs : EventArgs
    {
        private Uri uri;

        private long content_length = 0;

        private string content_type;

        private long download_length = 0;

        private bool cancel = false;

        private string save_filename;

        private Exception exception;

        private string html;

        private string thread_name;

        public DownloadArgs() { }

        public Uri Uri { get { return uri; } set { uri = value; } }

        public string ThreadName { get { return thread_name; } set { thread_name = value; } }

        public string Html { get { return html; } set { html = value; } }

        public string ContentType { get { return content_type; } set { content_type = value; } }

        public long ContentLength { get { return content_length; } set { content_length = value; } }

        public long DownloadLength { get { return download_length; } set { download_length = value; } }

        /// <summary>
        /// A handler can set this flag; nothing in this class reads it.
        /// </summary>
        public bool Cancel { get { return cancel; } set { cancel = value; } }

        public string SaveFilename { get { return save_filename; } set { save_filename = value; } }

        public Exception Exception { get { return exception; } set { exception = value; } }
    }

    public class QueueArgs : EventArgs
    {
        private Uri uri;

        private bool cancel = false;

        public QueueArgs(Uri item)
        {
            uri = item;
        }

        public bool Cancel { get { return cancel; } set { cancel = value; } }

        public Uri Uri { get { return uri; } set { uri = value; } }
    }

    public class UrlQueue
    {
        private Stack<Uri> uri_stack;

        private Queue<Uri> uri_queue;

        private List<Uri> origin_uri_list;

        /// <summary>
        /// False selects the stack and true selects the queue; only the selected collection is ever
        /// filled.
        /// </summary>
        private bool algorithm = false;

        public UrlQueue(bool algorithm)
        {
            this.algorithm = algorithm;

            uri_stack = new Stack<Uri>();

            uri_queue = new Queue<Uri>();

            origin_uri_list = new List<Uri>();
        }

        /// <summary>
        /// With no argument, the stack (last-in-first-out) order is used.
        /// </summary>
        public UrlQueue() : this(false) { }

        public List<Uri> OriginUriList { get { return origin_uri_list; } }

        public void Clear()
        {
            uri_queue.Clear();
            uri_stack.Clear();
            origin_uri_list.Clear();
        }

        public int Count { get { return !algorithm ? uri_stack.Count : uri_queue.Count; } }

        public bool Contains(Uri item)
        {
            return !algorithm ? uri_stack.Contains(item) : uri_queue.Contains(item);
        }

        /// <summary>
        /// On an empty collection, Stack.Peek and Queue.Peek throw InvalidOperationException.
        /// </summary>
        public Uri Peek()
        {
            return !algorithm ? uri_stack.Peek() : uri_queue.Peek();
        }

        public Uri[] ToArray()
        {
            return !algorithm ? uri_stack.ToArray() : uri_queue.ToArray();
        }

        /// <summary>
        /// Pop or Dequeue throws on empty before origin_uri_list is touched, so the two collections
        /// stay matched; Remove drops only the first equal entry.
        /// </summary>
        public Uri De()
        {
            Uri uri = !algorithm ? uri_stack.Pop() : uri_queue.Dequeue();

            origin_uri_list.Remove(uri);

            return uri;
        }

        /// <summary>
        /// Duplicates are checked only against URIs still waiting, so a taken URI can be added
        /// again: En(a) returns true, En(a) returns false, De() returns a, and then En(a) returns
        /// true again.
        /// </summary>
        public bool En(Uri item)
        {
            if (!Contains(item))
            {
                // The URI is added to the list before it is pushed or enqueued, keeping the list
                // in step with the active collection.
                origin_uri_list.Add(item);

                if (!algorithm)
                {
                    uri_stack.Push(item);
                }
                else
                {
                    uri_queue.Enqueue(item);
                }

                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
