/*
 * A minimal HTTP server for tests on a free loopback port. The constructor picks the port, starts
 * an HttpListener and runs Serve on a background task. Serve takes one request at a time, records
 * it in Requests before calling the handler, then writes the handler's Reply. Dispose closes the
 * listener, which makes GetContext throw and ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// An HttpListener on 127.0.0.1 at a free port that answers with the handler's reply and records
/// each request.
/// </summary>
public sealed class LocalHttpServer : IDisposable
{
    public sealed class Received
    {
        public string Method;
        public string PathAndQuery;
        public NameValueCollection Headers;
        public string Body;
    }

    public sealed class Reply
    {
        /// <summary>
        /// With these defaults, a handler that sets nothing gets a 200 with an empty JSON-typed
        /// body.
        /// </summary>
        public int Status = 200;
        public string Body = "";
        /// <summary>
        /// A binary body (e.g. a zip); sent in place of Body when set.
        /// </summary>
        public byte[] BodyBytes;
        public string ContentType = "application/json; charset=utf-8";
        public NameValueCollection Headers = new NameValueCollection();
    }

    private readonly HttpListener _listener = new HttpListener();
    private readonly Func<Received, Reply> _handler;

    public ConcurrentQueue<Received> Requests { get; } = new ConcurrentQueue<Received>();
    public int Port { get; }
    /// <summary>
    /// e.g. "http://127.0.0.1:5123" (no trailing slash).
    /// </summary>
    public string Url => "http://127.0.0.1:" + Port;

    public LocalHttpServer(Func<Received, Reply> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the OS pick a free port. The probe stops at once so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with '/'.
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The constructor returns as soon as the listener has started, and requests wait until
        // Serve picks them up.
        Task.Run(Serve);
    }

    private void Serve()
    {
        // Requests are served one at a time, so a handler that blocks holds up later requests.
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { return; }
            var received = new Received
            {
                Method = ctx.Request.HttpMethod,
                PathAndQuery = ctx.Request.RawUrl,
                Headers = ctx.Request.Headers,
                Body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd()
            };
            // The request is queued before the handler runs, so it is recorded even if the handler
            // throws.
            Requests.Enqueue(received);
            var reply = _handler(received);
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            foreach (string key in reply.Headers)
                ctx.Response.Headers[key] = reply.Headers[key];
            // BodyBytes takes priority over Body, and a null Body sends an empty body.
            var bytes = reply.BodyBytes ?? Encoding.UTF8.GetBytes(reply.Body ?? "");
            // The length is set before writing, so the response is sent with a fixed length.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
