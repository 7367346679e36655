// Stands in for Nancy.Hosting.Self 1.x as customised for the callers; not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Hosting.Self.QwcCustomisations;

namespace Nancy.Hosting.Self
{
    /// <summary>URL reservations (a Windows netsh matter): accepted and not used here.</summary>
    public class UrlReservations
    {
        /// <summary>Create missing reservations (ignored).</summary>
        public bool CreateAutomatically { get; set; }

        /// <summary>The account to reserve for (ignored).</summary>
        public string User { get; set; }
    }

    /// <summary>Settings of the self host.</summary>
    public class HostConfiguration
    {
        /// <summary>Ignored here (see UrlReservations).</summary>
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();

        /// <summary>When true, a "localhost" base URI listens on every address ("+"); otherwise on localhost only.</summary>
        public bool RewriteLocalhost { get; set; } = true;

        /// <summary>Authentication the listener asks of clients (e.g. Negotiate | Anonymous).</summary>
        public AuthenticationSchemes AuthenticationScheme { get; set; } = AuthenticationSchemes.Anonymous;

        /// <summary>Called with exceptions the host itself meets while serving.</summary>
        public Action<Exception> UnhandledExceptionCallback { get; set; } = ex => { };
    }

    /// <summary>Serves a bootstrapper's application over HttpListener on the given base URIs.</summary>
    public class NancyHost : IDisposable
    {
        private readonly INancyBootstrapper _bootstrapper;
        private readonly HostConfiguration _configuration;
        private readonly Uri[] _baseUris;
        private HttpListener _listener;
        private INancyEngine _engine;

        /// <summary>Creates the host; nothing listens until Start.</summary>
        public NancyHost(INancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
        {
            _bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
            _configuration = configuration ?? new HostConfiguration();
            _baseUris = baseUris;
        }

        /// <summary>Initialises the bootstrapper and starts listening; throws when a URI cannot be bound.</summary>
        public void Start()
        {
            if (_engine == null)
            {
                _bootstrapper.Initialise();
                _engine = _bootstrapper.GetEngine();
            }
            _listener = new HttpListener { AuthenticationSchemes = _configuration.AuthenticationScheme };
            foreach (var uri in _baseUris)
                _listener.Prefixes.Add(Prefix(uri));
            _listener.Start();
            var listener = _listener;
            new Thread(() => Listen(listener)) { IsBackground = true, Name = "NancyHost" }.Start();
        }

        /// <summary>Stops listening.</summary>
        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener == null)
                return;
            try { listener.Stop(); listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Stops listening.</summary>
        public void Dispose() => Stop();

        private string Prefix(Uri uri)
        {
            string host = uri.IsLoopback && uri.Host == "localhost" && _configuration.RewriteLocalhost ? "+" : uri.Host;
            string path = uri.AbsolutePath.EndsWith("/") ? uri.AbsolutePath : uri.AbsolutePath + "/";
            return uri.Scheme + "://" + host + ":" + uri.Port + path;
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    if (!listener.IsListening)
                        return;
                    Report(ex);
                    continue;
                }
                Task.Run(() => Process(context));
            }
        }

        private void Process(HttpListenerContext context)
        {
            try
            {
                var request = new EnhancedRequest(context, ToUrl(context.Request.Url));
                var response = _engine.HandleRequest(request).Response;
                if (ReferenceEquals(response, WellKnownResponses.DoNotConvertNancyResponseToResponse))
                    return;
                Write(response, context.Response, request.Method == "HEAD", request.Url.Scheme == "https");
            }
            catch (Exception ex)
            {
                Report(ex);
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        private Url ToUrl(Uri uri)
        {
            string path = uri.AbsolutePath;
            var basePath = _baseUris.Select(b => b.AbsolutePath.TrimEnd('/'))
                .FirstOrDefault(b => b.Length > 0 && path.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase));
            if (basePath != null)
                path = path.Substring(basePath.Length);
            return new Url { Scheme = uri.Scheme, HostName = uri.Host, Port = uri.Port, Path = path, Query = uri.Query };
        }

        private static void Write(Response response, HttpListenerResponse target, bool headOnly, bool https)
        {
            target.StatusCode = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ReasonPhrase))
                target.StatusDescription = response.ReasonPhrase;
            foreach (var header in response.Headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    target.ContentType = header.Value;
                else if (header.Key.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    target.RedirectLocation = header.Value;
                else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    target.AddHeader(header.Key, header.Value);
            }
            if (!response.Headers.ContainsKey("Content-Type") && !string.IsNullOrEmpty(response.ContentType))
                target.ContentType = response.ContentType;
            foreach (var cookie in response.Cookies)
            {
                cookie.Secure |= https;
                target.Headers.Add("Set-Cookie", cookie.ToString());
            }
            var body = new MemoryStream();
            if (!headOnly)
                response.Contents?.Invoke(body);
            target.ContentLength64 = body.Length;
            if (body.Length > 0)
                target.OutputStream.Write(body.GetBuffer(), 0, (int)body.Length);
            target.Close();
        }

        private void Report(Exception ex)
        {
            try { _configuration.UnhandledExceptionCallback?.Invoke(ex); }
            catch (Exception) { }
        }
    }
}
