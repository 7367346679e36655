// Stands in for Nancy 1.x (Url, Request, RequestHeaders, NancyContext); not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nancy.Security;

namespace Nancy
{
    /// <summary>The parts of a request URL.</summary>
    public class Url
    {
        /// <summary>"http" or "https".</summary>
        public string Scheme { get; set; } = "http";

        /// <summary>Host name as the client sent it.</summary>
        public string HostName { get; set; } = "localhost";

        /// <summary>Port, or null for the scheme's default.</summary>
        public int? Port { get; set; }

        /// <summary>Path, starting with '/'.</summary>
        public string Path { get; set; } = "/";

        /// <summary>Query string with its leading '?', or "" when there is none.</summary>
        public string Query { get; set; } = "";

        /// <summary>The whole URL: scheme://host[:port]/path?query.</summary>
        public override string ToString()
        {
            string port = Port.HasValue ? ":" + Port.Value : "";
            return Scheme + "://" + HostName + port + Path + Query;
        }
    }

    /// <summary>Request headers; names ignore case.</summary>
    public class RequestHeaders : IEnumerable<KeyValuePair<string, IEnumerable<string>>>
    {
        private readonly Dictionary<string, IEnumerable<string>> _headers;

        /// <summary>Creates the headers from name/values pairs.</summary>
        public RequestHeaders(IDictionary<string, IEnumerable<string>> headers)
        {
            _headers = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);
            if (headers != null)
                foreach (var h in headers)
                    _headers[h.Key] = h.Value?.ToArray() ?? new string[0];
        }

        /// <summary>The values of a header; empty when absent.</summary>
        public IEnumerable<string> this[string name] =>
            _headers.TryGetValue(name, out var values) ? values : Enumerable.Empty<string>();

        /// <summary>Header names.</summary>
        public IEnumerable<string> Keys => _headers.Keys;

        /// <summary>The Content-Type header as sent, or "" when absent.</summary>
        public string ContentType => First("Content-Type");

        /// <summary>The User-Agent header, or "" when absent.</summary>
        public string UserAgent => First("User-Agent");

        private string First(string name) => string.Join(", ", this[name]);

        /// <inheritdoc/>
        public IEnumerator<KeyValuePair<string, IEnumerable<string>>> GetEnumerator() => _headers.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An HTTP request: method, URL, headers, body, the caller's address, and the query, form and
    /// cookies parsed from them.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Creates a request. The body is copied so it can be read again; a url-encoded form body is
        /// also parsed into Form.
        /// </summary>
        public Request(string method, Url url, Stream body = null,
            IDictionary<string, IEnumerable<string>> headers = null, string ip = null)
        {
            Method = (method ?? "GET").ToUpperInvariant();
            Url = url ?? new Url();
            Headers = new RequestHeaders(headers);
            UserHostAddress = ip ?? "";
            var copy = new MemoryStream();
            body?.CopyTo(copy);
            copy.Position = 0;
            Body = copy;
            Query = DynamicDictionary.FromQueryString(Url.Query);
            Form = Headers.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
                ? DynamicDictionary.FromQueryString(new StreamReader(copy).ReadToEnd())
                : new DynamicDictionary();
            copy.Position = 0;
            Cookies = ParseCookies(this.Headers["Cookie"]);
        }

        /// <summary>HTTP method in capitals.</summary>
        public string Method { get; }

        /// <summary>The request URL.</summary>
        public Url Url { get; }

        /// <summary>Request headers.</summary>
        public RequestHeaders Headers { get; }

        /// <summary>The body, positioned at its start.</summary>
        public Stream Body { get; }

        /// <summary>The caller's IP address.</summary>
        public string UserHostAddress { get; }

        /// <summary>Query string values (dynamic: Query.id, Query["id"]).</summary>
        public dynamic Query { get; }

        /// <summary>Values of a url-encoded form body (dynamic: Form.username).</summary>
        public dynamic Form { get; }

        /// <summary>Cookies sent with the request.</summary>
        public IDictionary<string, string> Cookies { get; }

        /// <summary>The path of the URL.</summary>
        public string Path => Url.Path;

        private static IDictionary<string, string> ParseCookies(IEnumerable<string> headerValues)
        {
            var cookies = new Dictionary<string, string>();
            foreach (var header in headerValues)
                foreach (var part in header.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0)
                        continue;
                    var name = part.Substring(0, eq).Trim();
                    if (!cookies.ContainsKey(name))
                        cookies[name] = part.Substring(eq + 1).Trim();
                }
            return cookies;
        }
    }

    /// <summary>One request's state: the request, the response once made, and the signed-in user.</summary>
    public class NancyContext
    {
        /// <summary>The request.</summary>
        public Request Request { get; set; }

        /// <summary>The response; null until a Before hook or the route has made one.</summary>
        public Response Response { get; set; }

        /// <summary>The signed-in user, or null.</summary>
        public IUserIdentity CurrentUser { get; set; }
    }
}
