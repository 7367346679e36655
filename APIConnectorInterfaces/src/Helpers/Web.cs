using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Encoding, proxy and SSL setup, and plain HttpWebRequest calls that bypass IHttpHelper (no
    /// retry, no interceptor, no tracking).
    /// </summary>
    public class Web
    {
        protected Web()
        {
        }

        /// <summary>
        /// Timeout of requests made by CreateWebRequestWithProxyAndOtherDefaults when none is given.
        /// </summary>
        public const int DEFAULT_TIMEOUT_MS = 100000;

        private static volatile IProxyConfig _proxyConfig;
        private static volatile bool _useProxy;

        /// <summary>
        /// True after SetupProxy(true, cfg) with a proxy address.
        /// </summary>
        public static bool IsProxyEnabled => _useProxy && _proxyConfig != null && !string.IsNullOrEmpty(_proxyConfig.proxyAddress);

        /// <summary>
        /// The configuration given to SetupProxy, also when the proxy is switched off.
        /// </summary>
        public static IProxyConfig ProxyConfig => _proxyConfig;

        /// <summary>
        /// RFC 3986 percent-encoding (space becomes %20); null becomes "".
        /// </summary>
        public static string UrlEncode(string text) => string.IsNullOrEmpty(text) ? "" : Uri.EscapeDataString(text);

        /// <summary>
        /// Decodes %XX sequences and '+' as a space; null stays null.
        /// </summary>
        public static string UrlDecode(string text) => text == null ? null : HttpUtility.UrlDecode(text);

        public static string HtmlEncode(string text) => HttpUtility.HtmlEncode(text);

        public static string HtmlDecode(string text) => HttpUtility.HtmlDecode(text);

        /// <summary>
        /// Turns on TLS 1.2 (and 1.1) beside whatever the runtime enables by default.
        /// </summary>
        public static void InitialiseSupportedSsl()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
        }

        /// <summary>
        /// Sets the process-wide proxy that GetProxy and new requests use.
        /// </summary>
        public static void SetupProxy(bool useProxy, IProxyConfig proxyConfig)
        {
            _proxyConfig = proxyConfig;
            _useProxy = useProxy;
        }

        /// <summary>
        /// The configured proxy with its credentials (the user's default credentials when no user
        /// name is set); the system proxy when no proxy is configured.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            if (!IsProxyEnabled)
                return WebRequest.GetSystemWebProxy();

            var cfg = _proxyConfig;
            var proxy = new WebProxy(cfg.proxyAddress) { BypassProxyOnLocal = true };
            if (string.IsNullOrEmpty(cfg.proxyUsername))
                proxy.UseDefaultCredentials = true;
            else
                proxy.Credentials = new NetworkCredential(cfg.proxyUsername, cfg.proxyPassword, cfg.proxyDomain);
            return proxy;
        }

        /// <summary>
        /// An HttpWebRequest with the configured proxy (if any), the timeout for both the call and
        /// stream reads, gzip/deflate decompression and the product's user agent.
        /// </summary>
        public static HttpWebRequest CreateWebRequestWithProxyAndOtherDefaults(string url, int timeoutMs = DEFAULT_TIMEOUT_MS)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (IsProxyEnabled)
                request.Proxy = GetProxy();
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = CONSTS.ProductNameNoSpaces;
            return request;
        }

        /// <summary>
        /// GETs the URL and returns the body; non-2xx statuses throw WebException.
        /// </summary>
        public static string HttpWebRequestGet(string url, string accept = null, Action<HttpWebRequest> configure = null)
        {
            var request = CreateWebRequestWithProxyAndOtherDefaults(url);
            request.Method = "GET";
            if (accept != null)
                request.Accept = accept;
            configure?.Invoke(request);
            return ReadResponse(request);
        }

        /// <summary>
        /// POSTs the UTF-8 body with the given content type and returns the response body;
        /// non-2xx statuses throw WebException.
        /// </summary>
        public static string HttpWebRequestPost(string url, string body, string contentType, string accept = null, Action<HttpWebRequest> configure = null)
        {
            var request = CreateWebRequestWithProxyAndOtherDefaults(url);
            request.Method = "POST";
            request.ContentType = contentType;
            if (accept != null)
                request.Accept = accept;
            configure?.Invoke(request);
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            return ReadResponse(request);
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Form body "k1=v1&amp;k2=v2" with keys and values percent-encoded, in the dictionary's
        /// order.
        /// </summary>
        public static string GetHttpPostString(IDictionary<string, string> fields)
            => string.Join("&", fields.Select(kv => UrlEncode(kv.Key) + "=" + UrlEncode(kv.Value)));

        /// <summary>
        /// Parses "?a=1&amp;b=x%20y" (leading '?' optional) into case-sensitive keys; a repeated
        /// key joins its values with commas. '+' is read as a space only when plusIsSpace.
        /// </summary>
        public static NameValueCollection ParseQueryString(string query, bool plusIsSpace)
        {
            var result = new NameValueCollection(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(query))
                return result;
            if (query.StartsWith("?"))
                query = query.Substring(1);
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                result.Add(Decode(key, plusIsSpace), Decode(value, plusIsSpace));
            }
            return result;
        }

        private static string Decode(string s, bool plusIsSpace)
            => Uri.UnescapeDataString(plusIsSpace ? s.Replace('+', ' ') : s);

        /// <summary>
        /// True when the URL's host is this machine: "localhost" or a *.localhost name, the
        /// machine's own name, a loopback address in any IP notation (127.x, 0x7f.1, ::1,
        /// ::ffff:127.0.0.1) or an unspecified address (0.0.0.0, ::). A URL without a scheme is
        /// read as http.
        /// </summary>
        public static bool IsUriLocalHost(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            url = url.Trim();
            if (!url.Contains("://"))
                url = "http://" + url;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return false;

            string host = uri.Host.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            if (host == "localhost" || host.EndsWith(".localhost"))
                return true;
            if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!IPAddress.TryParse(host, out var ip))
                return false;
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();
            return IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);
        }
    }
}
