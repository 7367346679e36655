using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace APIConnectorInterfaces.HTTP_and_Authorisation
{
    /// <summary>
    /// A response from IHttpHelper. The body is read on the first ReadBytes or ReadString and
    /// kept, so both may be called, and more than once.
    /// </summary>
    public class HttpHelperBasicResponse : IHttpHelperBasicResponse
    {
        private byte[] _body;

        public WebResponse Response { get; }

        public CookieContainer CookieContainer { get; }

        public HttpHelperBasicResponse(WebResponse response, CookieContainer cookieContainer)
        {
            Response = response ?? throw new ArgumentNullException(nameof(response));
            CookieContainer = cookieContainer;
        }

        public byte[] ReadBytes()
        {
            if (_body == null)
            {
                using (var stream = Response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    stream?.CopyTo(buffer);
                    _body = buffer.ToArray();
                }
            }
            return _body;
        }

        /// <summary>
        /// Decodes with the given encoding name, else the response's charset, else UTF-8.
        /// </summary>
        public string ReadString(string encoding = null)
        {
            var enc = encoding != null ? Encoding.GetEncoding(encoding) : HttpWebResponseHelper.GetEncoding(SafeContentType()) ?? Encoding.UTF8;
            var bytes = ReadBytes();
            // A byte order mark decides over the declared charset, as StreamReader does.
            using (var reader = new StreamReader(new MemoryStream(bytes), enc, true))
                return reader.ReadToEnd();
        }

        public IEnumerable<KeyValuePair<string, string>> ResponseHeaders
            => Response.Headers.AllKeys.Select(k => new KeyValuePair<string, string>(k, Response.Headers[k])).ToList();

        /// <summary>
        /// Case-insensitive; null when absent.
        /// </summary>
        public string ResponseHeader(string key) => Response.Headers[key];

        /// <summary>
        /// 200 for a response that carries no status of its own.
        /// </summary>
        public HttpStatusCode StatusCode => (HttpStatusCode)(HttpWebResponseHelper.GetStatusCode(Response) ?? 200);

        private string SafeContentType()
        {
            try
            {
                return Response.ContentType;
            }
            catch (Exception)
            {
                // Plain WebResponse subclasses need not support ContentType.
                return null;
            }
        }

        public void Dispose() => Response.Dispose();
    }
}
