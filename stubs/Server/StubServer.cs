// Stand-in (replacement) for the outside servers (orchestrator, view server, history server,
// upgrade endpoint), for running and testing here. Not the real servers: state lives in memory.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BELLERO.Stubs
{
    /// <summary>
    /// Starts and stops the one stand-in server of this process. It listens on
    /// http://127.0.0.1:PORT/ only and serves every server under its own path prefix:
    /// /orchestrator/... (also without the prefix), /viewserver/..., /history/getList and
    /// /history/getViewVersion.
    /// </summary>
    public static class StubServer
    {
        private static readonly object startLock = new object();
        private static HttpListener listener;
        private static Thread acceptThread;
        private static Server server;
        private static TextWriter log;

        public static string BaseAddress { get; private set; }

        /// <summary>
        /// Reads the users file, opens the listener and returns once it accepts requests.
        /// packageFolder may be null (the upgrade endpoint then never offers a package).
        /// </summary>
        public static void Start(int port, string usersFile, string packageFolder, TextWriter requestLog = null)
        {
            lock (startLock)
            {
                if (listener != null)
                {
                    throw new InvalidOperationException("The stub server is already running on " + BaseAddress);
                }

                var newServer = new Server(Users.Load(usersFile), packageFolder, "127.0.0.1:" + port);
                string prefix = "http://127.0.0.1:" + port + "/";
                var newListener = new HttpListener();
                newListener.Prefixes.Add(prefix);
                newListener.Start();

                server = newServer;
                listener = newListener;
                log = requestLog;
                BaseAddress = prefix;
                acceptThread = new Thread(() => AcceptLoop(newListener, newServer));
                acceptThread.IsBackground = true;
                acceptThread.Name = "BELLERO.StubServer";
                acceptThread.Start();
            }
        }

        public static void Stop()
        {
            lock (startLock)
            {
                if (listener == null)
                {
                    return;
                }

                try
                {
                    listener.Stop();
                    listener.Close();
                }
                catch (Exception)
                {
                }

                acceptThread.Join(5000);
                listener = null;
                acceptThread = null;
                server = null;
                BaseAddress = null;
            }
        }

        private static void AcceptLoop(HttpListener httpListener, Server target)
        {
            while (httpListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = httpListener.GetContext();
                }
                catch (Exception)
                {
                    // Stop() closes the listener, which ends the wait with an exception.
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Serve(context, target));
            }
        }

        private static void Serve(HttpListenerContext context, Server target)
        {
            Reply reply;
            try
            {
                Request request = ReadRequest(context.Request);
                reply = target.Handle(request);
            }
            catch (JsonException e)
            {
                reply = Reply.Error(400, "Bad JSON: " + e.Message);
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, e.Message);
            }

            try
            {
                byte[] data = new UTF8Encoding(false).GetBytes(reply.Body ?? "");
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentEncoding = Encoding.UTF8;
                // The server's timestamp (milliseconds), the value the client keeps as new_ts.
                long timestamp = reply.Timestamp != 0 ? reply.Timestamp : target.NextTimestamp();
                context.Response.Headers["X-Timestamp"] = timestamp.ToString();
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to tell it.
            }

            TextWriter writer = log;
            if (writer != null)
            {
                lock (startLock)
                {
                    writer.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + reply.Status);
                }
            }
        }

        private static Request ReadRequest(HttpListenerRequest http)
        {
            var request = new Request();
            request.Method = http.HttpMethod;
            request.Path = NormalizePath(http.Url.AbsolutePath);
            request.Query = http.QueryString;
            using (var reader = new StreamReader(http.InputStream, Encoding.UTF8))
            {
                request.Body = reader.ReadToEnd();
            }
            request.UserName = http.Headers["X-Username"];
            request.Password = http.Headers["X-Password"];
            return request;
        }

        /// <summary>
        /// "/orchestrator//viewsMgmt/getViews/" -> "viewsMgmt/getViews". The orchestrator prefix is
        /// optional, so a path the client wrote with a leading "/" (which HttpClient resolves
        /// against the host root) reaches the same handler.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            var result = new StringBuilder();
            foreach (string part in Uri.UnescapeDataString(path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (result.Length > 0)
                {
                    result.Append('/');
                }
                result.Append(part);
            }

            string normalized = result.ToString();
            if (normalized == "orchestrator")
            {
                return "";
            }
            if (normalized.StartsWith("orchestrator/", StringComparison.Ordinal))
            {
                return normalized.Substring("orchestrator/".Length);
            }
            return normalized;
        }
    }

    internal class Request
    {
        public string Method;
        public string Path;
        public System.Collections.Specialized.NameValueCollection Query;
        public string Body;
        public string UserName;
        public string Password;
        public User User;

        /// <summary>
        /// The body as JSON; null when the body is empty. Bad JSON throws (answered with 400).
        /// </summary>
        public JToken Json()
        {
            if (string.IsNullOrWhiteSpace(Body))
            {
                return null;
            }
            return JToken.Parse(Body);
        }

        public JObject Object()
        {
            return Json() as JObject ?? new JObject();
        }
    }

    internal class Reply
    {
        public int Status;
        public string Body;
        public string ContentType = "application/json; charset=utf-8";
        // Sent as X-Timestamp; 0 means the server's next timestamp.
        public long Timestamp;

        public Reply(int status, string body)
        {
            Status = status;
            Body = body;
        }

        public static Reply Json(JToken body, int status = 200)
        {
            return new Reply(status, body == null ? "null" : body.ToString(Formatting.None));
        }

        /// <summary>
        /// The error shape the clients test for: a JSON object whose first key is SSS_ERROR.
        /// </summary>
        public static Reply Error(int status, string message)
        {
            return Json(new JObject { ["SSS_ERROR"] = message }, status);
        }

        public static Reply Text(int status, string text)
        {
            return new Reply(status, text) { ContentType = "text/plain; charset=utf-8" };
        }
    }
}
