// Stand-in for Microsoft.Owin.Host.HttpListener (not served): serves an OWIN application on
// System.Net.HttpListener. Each request gets the OWIN environment keys that SignalR and Web API read
// (owin.*, server.RemoteIpAddress/Port, server.LocalIpAddress/Port, server.IsLocal, server.OnSendingHeaders).
// WebSocket requests are accepted through HttpListener and handed to the application's websocket.Accept
// callback as a WebSocketContext, where the platform offers them (Windows 8 and later); Mono's HttpListener
// has no server WebSockets, so none are offered there and SignalR falls back to its other transports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin.Hosting
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    internal sealed class OwinHttpListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly AppFunc app;
        private readonly CancellationTokenSource disposing;

        /// <summary>The server.Capabilities that the host offers: websocket.Version where HttpListener accepts WebSockets.</summary>
        public static readonly IDictionary<string, object> Capabilities = new Dictionary<string, object>();

        static OwinHttpListener()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2))
                Capabilities["websocket.Version"] = "1.0";
        }

        public OwinHttpListener(string url, AppFunc app, CancellationTokenSource disposing)
        {
            this.app = app;
            this.disposing = disposing;
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                _ = Task.Run(() => ProcessAsync(context));
            }
        }

        private async Task ProcessAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var rawUrl = request.RawUrl ?? string.Empty;
            var query = rawUrl.IndexOf('?');
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers)
                requestHeaders[name] = request.Headers.GetValues(name);
            var sendingHeaders = new List<Tuple<Action<object>, object>>();
            Func<IDictionary<string, object>, Task> webSocketCallback = null;

            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(disposing.Token))
            {
                var environment = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["owin.Version"] = "1.0",
                    ["owin.CallCancelled"] = cancel.Token,
                    ["owin.RequestMethod"] = request.HttpMethod,
                    ["owin.RequestScheme"] = request.Url.Scheme,
                    ["owin.RequestProtocol"] = "HTTP/" + request.ProtocolVersion.ToString(2),
                    ["owin.RequestPathBase"] = string.Empty,
                    ["owin.RequestPath"] = Uri.UnescapeDataString(request.Url.AbsolutePath),
                    ["owin.RequestQueryString"] = query < 0 ? string.Empty : rawUrl.Substring(query + 1),
                    ["owin.RequestHeaders"] = requestHeaders,
                    ["owin.RequestBody"] = request.InputStream,
                    ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseStatusCode"] = 200,
                    ["server.RemoteIpAddress"] = request.RemoteEndPoint?.Address.ToString(),
                    ["server.RemotePort"] = request.RemoteEndPoint?.Port.ToString(),
                    ["server.LocalIpAddress"] = request.LocalEndPoint?.Address.ToString(),
                    ["server.LocalPort"] = request.LocalEndPoint?.Port.ToString(),
                    ["server.IsLocal"] = request.IsLocal,
                    ["server.OnSendingHeaders"] = new Action<Action<object>, object>((callback, state) => sendingHeaders.Add(Tuple.Create(callback, state))),
                    ["server.Capabilities"] = Capabilities,
                };
                if (request.IsWebSocketRequest)
                    environment["websocket.Accept"] = new Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>>((options, callback) => webSocketCallback = callback);
                var body = new ResponseStream(context.Response, environment, sendingHeaders);
                environment["owin.ResponseBody"] = body;

                try
                {
                    await app(environment).ConfigureAwait(false);
                    if (webSocketCallback != null && !body.HeadersSent)
                    {
                        var webSocketContext = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);
                        await webSocketCallback(new Dictionary<string, object>
                        {
                            [typeof(WebSocketContext).FullName] = webSocketContext,
                            ["websocket.CallCancelled"] = cancel.Token,
                            ["websocket.Version"] = "1.0",
                        }).ConfigureAwait(false);
                        return;
                    }
                    body.SendHeaders();
                }
                catch (Exception)
                {
                    if (!body.HeadersSent)
                    {
                        environment["owin.ResponseStatusCode"] = 500;
                        body.SendHeaders();
                    }
                }
                finally
                {
                    try { context.Response.Close(); } catch { }
                }
            }
        }

        public void Dispose()
        {
            disposing.Cancel();
            listener.Stop();
            listener.Close();
        }

        /// <summary>
        /// The response body: the status and headers that the application set in the environment are
        /// written to the HttpListener response before its first byte.
        /// </summary>
        private sealed class ResponseStream : Stream
        {
            private readonly HttpListenerResponse response;
            private readonly IDictionary<string, object> environment;
            private readonly List<Tuple<Action<object>, object>> sendingHeaders;

            public ResponseStream(HttpListenerResponse response, IDictionary<string, object> environment, List<Tuple<Action<object>, object>> sendingHeaders)
            {
                this.response = response;
                this.environment = environment;
                this.sendingHeaders = sendingHeaders;
            }

            public bool HeadersSent { get; private set; }

            public void SendHeaders()
            {
                if (HeadersSent)
                    return;
                HeadersSent = true;
                for (int i = sendingHeaders.Count - 1; i >= 0; i--)
                    sendingHeaders[i].Item1(sendingHeaders[i].Item2);

                response.StatusCode = environment.TryGetValue("owin.ResponseStatusCode", out var status) ? Convert.ToInt32(status) : 200;
                if (environment.TryGetValue("owin.ResponseReasonPhrase", out var reason) && reason is string phrase)
                    response.StatusDescription = phrase;
                foreach (var header in (IDictionary<string, string[]>)environment["owin.ResponseHeaders"])
                {
                    var value = string.Join(",", header.Value);
                    if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        response.ContentLength64 = long.Parse(value);
                    else if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        response.ContentType = value;
                    else if (string.Equals(header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                        response.SendChunked = value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                    else if (string.Equals(header.Key, "Connection", StringComparison.OrdinalIgnoreCase))
                        response.KeepAlive = value.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0;
                    else
                        foreach (var item in header.Value)
                            response.AppendHeader(header.Key, item);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                SendHeaders();
                response.OutputStream.Write(buffer, offset, count);
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                SendHeaders();
                return response.OutputStream.WriteAsync(buffer, offset, count, cancellationToken);
            }

            public override void Flush()
            {
                SendHeaders();
                response.OutputStream.Flush();
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
