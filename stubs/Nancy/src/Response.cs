// Stands in for Nancy 1.x (Response, HttpStatusCode, the response formatter and its helpers); not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Nancy.Responses;

namespace Nancy
{
    /// <summary>HTTP status codes the host and its callers use.</summary>
    public enum HttpStatusCode
    {
        OK = 200,
        Created = 201,
        NoContent = 204,
        MovedPermanently = 301,
        Found = 302,
        SeeOther = 303,
        NotModified = 304,
        TemporaryRedirect = 307,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        Conflict = 409,
        UnsupportedMediaType = 415,
        InternalServerError = 500,
        NotImplemented = 501,
        ServiceUnavailable = 503
    }

    /// <summary>A cookie set by a response.</summary>
    public class NancyCookie
    {
        /// <summary>Creates a cookie; HttpOnly by default.</summary>
        public NancyCookie(string name, string value, DateTime? expires = null)
        {
            Name = name;
            Value = value;
            Expires = expires;
        }

        /// <summary>Cookie name.</summary>
        public string Name { get; }

        /// <summary>Cookie value (already safe for a header).</summary>
        public string Value { get; }

        /// <summary>Expiry; null for a session cookie.</summary>
        public DateTime? Expires { get; set; }

        /// <summary>Path attribute.</summary>
        public string Path { get; set; } = "/";

        /// <summary>Hidden from scripts.</summary>
        public bool HttpOnly { get; set; } = true;

        /// <summary>Sent over https only.</summary>
        public bool Secure { get; set; }

        /// <summary>The Set-Cookie header value.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder(Name + "=" + Value + "; path=" + Path);
            if (Expires.HasValue)
                sb.Append("; expires=" + Expires.Value.ToUniversalTime().ToString("R"));
            if (Secure)
                sb.Append("; Secure");
            if (HttpOnly)
                sb.Append("; HttpOnly");
            return sb.ToString();
        }
    }

    /// <summary>
    /// An HTTP response: status, headers, content type, cookies and a writer for the body.
    /// Converts implicitly from a status code (empty body) and from a string (an HTML body).
    /// </summary>
    public class Response
    {
        /// <summary>An empty 200 response.</summary>
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/html";
            Contents = s => { };
        }

        /// <summary>Status code.</summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>Reason phrase; null for the standard one.</summary>
        public string ReasonPhrase { get; set; }

        /// <summary>Content type of the body.</summary>
        public string ContentType { get; set; }

        /// <summary>Extra headers.</summary>
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Cookies to set.</summary>
        public IList<NancyCookie> Cookies { get; } = new List<NancyCookie>();

        /// <summary>Writes the body to the given stream.</summary>
        public Action<Stream> Contents { get; set; }

        /// <summary>An empty response with this status.</summary>
        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        /// <summary>A 200 response whose body is this text as HTML (UTF-8).</summary>
        public static implicit operator Response(string contents) =>
            new TextResponse(contents ?? "", "text/html");

        /// <summary>Writes UTF-8 text (no byte order mark) to a stream.</summary>
        protected static Action<Stream> TextWriter(string text) => s =>
        {
            var bytes = new UTF8Encoding(false).GetBytes(text ?? "");
            s.Write(bytes, 0, bytes.Length);
        };
    }

    /// <summary>WithHeader and WithContentType for any response.</summary>
    public static class ResponseExtensions
    {
        /// <summary>Sets a header and returns the same response.</summary>
        public static Response WithHeader(this Response response, string name, string value)
        {
            response.Headers[name] = value;
            return response;
        }

        /// <summary>Sets the content type and returns the same response.</summary>
        public static Response WithContentType(this Response response, string contentType)
        {
            response.ContentType = contentType;
            return response;
        }
    }

    /// <summary>A module's Response property: the starting point for AsText, AsRedirect and FromStream.</summary>
    public interface IResponseFormatter
    {
        /// <summary>The current request's context.</summary>
        NancyContext Context { get; }
    }

    /// <summary>Response builders reached from a module's Response property.</summary>
    public static class FormatterExtensions
    {
        /// <summary>A text response ("text/plain" unless given; UTF-8).</summary>
        public static Response AsText(this IResponseFormatter formatter, string contents, string contentType = "text/plain")
            => new TextResponse(contents, contentType);

        /// <summary>A redirect; 303 See Other unless another kind is given.</summary>
        public static Response AsRedirect(this IResponseFormatter formatter, string location,
            RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther)
            => new RedirectResponse(location, type);

        /// <summary>A response that copies the stream as its body, then disposes it.</summary>
        public static Response FromStream(this IResponseFormatter formatter, Stream stream, string contentType)
            => new StreamResponse(() => stream, contentType);
    }

    /// <summary>The formatter handed out by NancyModule.Response.</summary>
    internal class ResponseFormatter : IResponseFormatter
    {
        private readonly Func<NancyContext> _context;

        public ResponseFormatter(Func<NancyContext> context) { _context = context; }

        public NancyContext Context => _context();
    }
}

namespace Nancy.Responses
{
    /// <summary>A text body in UTF-8.</summary>
    public class TextResponse : Response
    {
        /// <summary>Creates the response; the charset is added to the content type when missing.</summary>
        public TextResponse(string contents, string contentType = "text/plain")
        {
            ContentType = contentType.Contains("charset") ? contentType : contentType + "; charset=utf-8";
            Contents = TextWriter(contents);
        }
    }

    /// <summary>A redirect to another location.</summary>
    public class RedirectResponse : Response
    {
        /// <summary>Kinds of redirect.</summary>
        public enum RedirectType
        {
            /// <summary>301.</summary>
            Permanent,
            /// <summary>307.</summary>
            Temporary,
            /// <summary>303.</summary>
            SeeOther
        }

        /// <summary>Creates the redirect.</summary>
        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther)
        {
            Headers["Location"] = location;
            StatusCode = type == RedirectType.Permanent ? HttpStatusCode.MovedPermanently
                : type == RedirectType.Temporary ? HttpStatusCode.TemporaryRedirect
                : HttpStatusCode.SeeOther;
        }
    }

    /// <summary>A body copied from a stream, which is disposed afterwards.</summary>
    public class StreamResponse : Response
    {
        /// <summary>Creates the response; the stream is opened when the body is written.</summary>
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = target =>
            {
                using (var s = source())
                    s.CopyTo(target);
            };
        }
    }
}
