// Plain stand-in of the billing service's REST API: an HttpListener on 127.0.0.1 at a free port
// that answers each path with the replies set for it (in order, the last one repeating) and keeps
// every request. It holds no billing logic; unknown paths get 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CrmHost
{
    public class Billing : IDisposable
    {
        public class Request
        {
            public string Method, Path, Authorization, Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Queue<KeyValuePair<int, string>>> replies = new Dictionary<string, Queue<KeyValuePair<int, string>>>();
        private readonly List<Request> requests = new List<Request>();
        public string Url { get; }

        public Billing()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>Sets the bodies that a path answers with status 200, in order; the last repeats.</summary>
        public void Answer(string path, params string[] bodies)
        {
            lock (replies)
            {
                replies[path.TrimStart('/')] = new Queue<KeyValuePair<int, string>>();
                foreach (string body in bodies) replies[path.TrimStart('/')].Enqueue(new KeyValuePair<int, string>(200, body));
            }
        }

        /// <summary>Sets a path to answer with the given status and body.</summary>
        public void Answer(string path, int status, string body)
        {
            lock (replies) replies[path.TrimStart('/')] = new Queue<KeyValuePair<int, string>>(new[] { new KeyValuePair<int, string>(status, body) });
        }

        public List<Request> Requests
        {
            get { lock (requests) return new List<Request>(requests); }
        }

        public void Clear()
        {
            lock (requests) requests.Clear();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                string path = context.Request.RawUrl.Split('?')[0].TrimStart('/');
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding)) body = reader.ReadToEnd();
                lock (requests) requests.Add(new Request { Method = context.Request.HttpMethod, Path = path, Authorization = context.Request.Headers["Authorization"], Body = body });
                var reply = new KeyValuePair<int, string>(404, "");
                lock (replies)
                {
                    Queue<KeyValuePair<int, string>> queue;
                    if (replies.TryGetValue(path, out queue) && queue.Count > 0) reply = queue.Count > 1 ? queue.Dequeue() : queue.Peek();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Value);
                context.Response.StatusCode = reply.Key;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
