using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

// The jobs share the folders that PortablePaths points at (WiFi_Drivers, Backups, Cache, the
// profile beside the test assembly), so the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyteTro.Tests
{
    /// <summary>
    /// Answers every request of an HttpClient from a function, and keeps the requests it saw.
    /// </summary>
    public class FakeHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;
        public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();

        public FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) { _respond = respond; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (Requests) Requests.Add(request);
            return Task.FromResult(_respond(request));
        }

        public static HttpResponseMessage Text(string body, HttpStatusCode code = HttpStatusCode.OK)
        {
            return new HttpResponseMessage(code) { Content = new StringContent(body ?? "") };
        }
    }

    /// <summary>
    /// An HttpListener on a free port of 127.0.0.1, for members that make their own HttpClient.
    /// Each request is answered by the given function on a pool thread until Dispose.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string BaseUrl;

        public LocalHttpServer(Action<HttpListenerContext> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch { return; }
                    try { handle(ctx); }
                    catch { ctx.Response.StatusCode = 500; }
                    finally { try { ctx.Response.Close(); } catch { } }
                }
            });
        }

        public static void Reply(HttpListenerContext ctx, byte[] body, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
