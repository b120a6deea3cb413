/*
 * A process-wide HTTP server on loopback that tests fill with answers keyed by path. The
 * constructor asks the OS for a free port, starts an HttpListener there and runs an accept loop on
 * a background thread. It then registers itself as the WebRequest creator for each fixed host over
 * http and https. Create rewrites such a request to the loopback port and carries the original
 * host in an X-Code-Host header, which answer reads to refuse hosts marked down. answer looks a
 * path up first in m_first_answers, removing it on use, then in m_files, and it honours a simple
 * Range header. The one instance outlives each test, so tests call Clear to reset it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Chaos.GameLauncher.Tests
{
    /// <summary>
    /// Serves the update data from an HttpListener on 127.0.0.1. The code's fixed hosts are sent
    /// here through WebRequest.RegisterPrefix, keeping only the path, so no request leaves loopback.
    /// </summary>
    public class LoopbackServer : IWebRequestCreate
    {
        /// <summary>
        /// Only requests to these hosts are rerouted; any other host keeps WebRequest's default
        /// creators.
        /// </summary>
        static readonly string[] k_code_hosts =
        {
            "gamedl.example", "gamedl02.example", "gamedl03.example", "cdn-a.example", "cdn-b.example", "cdn-c.example",
            "patchdl.example", "patchdl04.example", "patchdl03.example", "admin.launcher.example",
            "collector.example", "collector-eu.example", "launcher-api.example",
        };

        /// <summary>
        /// Lazy builds the server on the first Instance call and only once per process, so every
        /// test class shares the port and the prefix registrations.
        /// </summary>
        static readonly Lazy<LoopbackServer> s_instance = new Lazy<LoopbackServer>(() => new LoopbackServer());
        public static LoopbackServer Instance { get { return s_instance.Value; } }

        /// <summary>
        /// Keys are unescaped absolute paths with a leading slash and no query, the form answer
        /// looks up.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> m_files = new ConcurrentDictionary<string, byte[]>();
        /// <summary>Answered once, in place of m_files, on the first request for the path.</summary>
        public readonly ConcurrentDictionary<string, byte[]> m_first_answers = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Holds every path that got past the down-host check, in arrival order, including POSTs
        /// and paths answered 404; requests to down hosts are not recorded.
        /// </summary>
        public readonly ConcurrentQueue<string> m_requested_paths = new ConcurrentQueue<string>();
        /// <summary>
        /// Keys are host names as they arrive in X-Code-Host; only the presence of a key counts,
        /// and the bool is never read.
        /// </summary>
        public readonly ConcurrentDictionary<string, bool> m_down_hosts = new ConcurrentDictionary<string, bool>();
        public readonly int m_port;
        readonly HttpListener m_listener = new HttpListener();

        LoopbackServer()
        {
            // Port 0 lets the OS pick a free port, which is read back and released so HttpListener
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
            m_listener.Start();
            // serve loops on GetContext forever; as a background thread it doesn't keep the test
            // process alive.
            new Thread(serve) { IsBackground = true }.Start();
            foreach (string host in k_code_hosts)
            {
                WebRequest.RegisterPrefix("http://" + host + "/", this);
                WebRequest.RegisterPrefix("https://" + host + "/", this);
            }
        }

        public WebRequest Create(Uri uri)
        {
            WebRequest request = WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + m_port + uri.PathAndQuery));
            request.Headers["X-Code-Host"] = uri.Host;
            return request;
        }

        /// <summary>
        /// The singleton outlives each test, so every table is emptied; the queue is drained one
        /// item at a time.
        /// </summary>
        public void Clear()
        {
            m_files.Clear();
            m_first_answers.Clear();
            m_down_hosts.Clear();
            string ignored;
            while (m_requested_paths.TryDequeue(out ignored))
            {
            }
        }

        public void AddText(string path, string text)
        {
            m_files[path] = Encoding.UTF8.GetBytes(text);
        }

        void serve()
        {
            while (true)
            {
                HttpListenerContext context = m_listener.GetContext();
                // Each request runs on the thread pool, so a slow answer doesn't hold up accepting
                // the next one.
                ThreadPool.QueueUserWorkItem(_ => answer(context));
            }
        }

        void answer(HttpListenerContext context)
        {
            try
            {
                // Unescaping makes a request for "%20" match a key that holds a space.
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                HttpListenerResponse response = context.Response;
                if (m_down_hosts.ContainsKey(context.Request.Headers["X-Code-Host"] ?? ""))
                {
                    response.StatusCode = 503;
                    response.Close();
                    return;
                }
                m_requested_paths.Enqueue(path);
                byte[] data;
                // A POST always gets an empty 200 body, whatever is stored for its path.
                if (context.Request.HttpMethod == "POST")
                {
                    data = new byte[0];
                }
                else if (!m_first_answers.TryRemove(path, out data) && !m_files.TryGetValue(path, out data))
                {
                    // A first answer is removed as it is sent, so the next request for that path
                    // falls through to m_files; a path found in neither table gets 404.
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                // Handles only "bytes=from-to" and "bytes=from-". For a 1000-byte file,
                // "bytes=200-" gives from 200 and to 999, Content-Range "bytes 200-999/1000" and
                // 800 bytes; "bytes=200-5000" is capped to 999 the same way.
                string range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] bounds = range.Substring(6).Split('-');
                    long from = long.Parse(bounds[0]);
                    long to = bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1]), data.Length - 1) : data.Length - 1;
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
                    byte[] part = new byte[to - from + 1];
                    Array.Copy(data, from, part, 0, part.Length);
                    data = part;
                }
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
                response.Close();
            }
            catch (Exception)
            {
                // Any exception aborts the connection instead of sending a status. This covers a
                // range that starts past the end, which gives a negative part length, and
                // "bytes=-100", whose empty start fails long.Parse.
                context.Response.Abort();
            }
        }
    }
}
