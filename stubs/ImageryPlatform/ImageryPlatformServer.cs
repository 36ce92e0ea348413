// Replacement for the imagery platform, which can't be had here: a small HTTP server on
// 127.0.0.1 answering the requests the add-in sends (account, streaming WFS, discovery, browse,
// ordering, projects, change detection, raster analytics) from catalog.json. It runs in-process
// (tests) or from Program (dotnet run).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImageryPlatform
{
    /// <summary>
    /// The imagery platform replacement. <see cref="Start"/> serves one base URL for both the
    /// account paths and the platform paths, so MELRONOR_ACCOUNT_URL and MELRONOR_BASE_URL can
    /// both point at <see cref="BaseUrl"/>.
    /// </summary>
    public sealed partial class ImageryPlatformServer : IDisposable
    {
        private readonly Catalog _catalog;
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _requests = new List<string>();

        private ImageryPlatformServer(Catalog catalog, int port)
        {
            _catalog = catalog;
            BaseUrl = "http://127.0.0.1:" + port;
        }

        /// <summary>http://127.0.0.1:PORT, with no trailing slash.</summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Every request received so far, as "METHOD /path?query" with the query as it was sent
        /// (still percent-encoded), oldest first.
        /// </summary>
        public IReadOnlyList<string> Requests
        {
            get
            {
                lock (_requests)
                    return _requests.ToArray();
            }
        }

        /// <summary>
        /// Starts a server on 127.0.0.1. Port 0 picks a free port. The catalog is read from
        /// catalogPath, by default catalog.json in the folder of the running application
        /// (AppContext.BaseDirectory), where the build copies it.
        /// </summary>
        public static ImageryPlatformServer Start(int port = 0, string catalogPath = null)
        {
            Catalog catalog = Catalog.Load(catalogPath ?? Path.Combine(AppContext.BaseDirectory, "catalog.json"));
            var server = new ImageryPlatformServer(catalog, port == 0 ? FreePort() : port);
            server._listener.Prefixes.Add(server.BaseUrl + "/");
            server._listener.Start();
            _ = server.ServeAsync();
            return server;
        }

        /// <summary>Stops listening. Requests in progress are cut off.</summary>
        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }

        /// <summary>Same as <see cref="Stop"/>.</summary>
        public void Dispose()
        {
            Stop();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string rawUrl = context.Request.RawUrl;
                lock (_requests)
                    _requests.Add(context.Request.HttpMethod + " " + rawUrl);
                reply = Route(Request.Read(context.Request));
            }
            catch (PlatformException ex)
            {
                reply = Reply.Error(ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                reply = Reply.Error(500, ex.Message);
            }

            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away, or the server was stopped.
            }
        }

        /// <summary>One request: method, path, and the query and form parameters merged (names case-insensitive).</summary>
        private sealed class Request
        {
            public string Method { get; private set; }
            public string Path { get; private set; }
            public Dictionary<string, string> Params { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body { get; private set; }
            public string ApiKeyHeader { get; private set; }
            public string Authorization { get; private set; }

            public string this[string name] => Params.TryGetValue(name, out string value) ? value : null;

            public static Request Read(HttpListenerRequest raw)
            {
                string url = raw.RawUrl;
                int question = url.IndexOf('?');
                var request = new Request
                {
                    Method = raw.HttpMethod,
                    Path = question < 0 ? url : url.Substring(0, question),
                    ApiKeyHeader = raw.Headers["Dorlavan-Api-Key"],
                    Authorization = raw.Headers["Authorization"]
                };
                if (question >= 0)
                    request.AddParams(url.Substring(question + 1));
                if (raw.HasEntityBody)
                {
                    using (var reader = new StreamReader(raw.InputStream, raw.ContentEncoding ?? Encoding.UTF8))
                        request.Body = reader.ReadToEnd();
                    if ((raw.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                        request.AddParams(request.Body);
                }
                return request;
            }

            /// <summary>Adds name=value pairs; a name without '=' gets an empty value.</summary>
            private void AddParams(string encoded)
            {
                foreach (string pair in encoded.Split('&'))
                {
                    if (pair.Length == 0)
                        continue;
                    int equals = pair.IndexOf('=');
                    string name = Decode(equals < 0 ? pair : pair.Substring(0, equals));
                    Params[name] = equals < 0 ? "" : Decode(pair.Substring(equals + 1));
                }
            }

            private static string Decode(string text)
            {
                return Uri.UnescapeDataString(text.Replace('+', ' '));
            }
        }

        /// <summary>A status, a content type and the body bytes.</summary>
        private sealed class Reply
        {
            public int Status { get; private set; }
            public string ContentType { get; private set; }
            public byte[] Body { get; private set; }

            public static Reply Json(int status, JToken body)
            {
                return new Reply { Status = status, ContentType = "application/json", Body = Encoding.UTF8.GetBytes(body.ToString(Formatting.None)) };
            }

            public static Reply Xml(string body)
            {
                return new Reply { Status = 200, ContentType = "text/xml; charset=UTF-8", Body = Encoding.UTF8.GetBytes(body) };
            }

            public static Reply Bytes(string contentType, byte[] body)
            {
                return new Reply { Status = 200, ContentType = contentType, Body = body };
            }

            public static Reply Error(int status, string message)
            {
                return Json(status, new JObject { ["error"] = message });
            }
        }
    }

    /// <summary>A failed request: the HTTP status and the message sent back as {"error": message}.</summary>
    internal sealed class PlatformException : Exception
    {
        /// <summary>Creates the failure.</summary>
        public PlatformException(int status, string message) : base(message)
        {
            Status = status;
        }

        /// <summary>The HTTP status to answer with.</summary>
        public int Status { get; }
    }
}
