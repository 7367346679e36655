// Stands in for the customised Nancy 1.x self host the callers were written against; not the real library.
// The callers spell the namespace two ways: each type lives where its callers look for it.
using System;
using System.Net;
using Nancy.Security;

namespace Nancy.Hosting.Self.QwcCustomisations
{
    /// <summary>A request made by the self host, carrying the HttpListenerContext it came from.</summary>
    public class EnhancedRequest : Request
    {
        /// <summary>Creates the request from the listener's request (headers, body, caller address).</summary>
        public EnhancedRequest(HttpListenerContext context, Url url)
            : base(context.Request.HttpMethod, url, context.Request.InputStream, ReadHeaders(context.Request),
                  context.Request.RemoteEndPoint?.Address.ToString())
        {
            HttpListenerContext = context;
        }

        /// <summary>
        /// The listener's context. A route may write the listener's response itself and then return
        /// WellKnownResponses.DoNotConvertNancyResponseToResponse.
        /// </summary>
        public HttpListenerContext HttpListenerContext { get; }

        private static System.Collections.Generic.IDictionary<string, System.Collections.Generic.IEnumerable<string>> ReadHeaders(HttpListenerRequest request)
        {
            var headers = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IEnumerable<string>>();
            foreach (string name in request.Headers.AllKeys)
                headers[name] = request.Headers.GetValues(name);
            return headers;
        }
    }

    /// <summary>Responses with a meaning for the host.</summary>
    public static class WellKnownResponses
    {
        /// <summary>The route has written and closed the listener's response; the host writes nothing.</summary>
        /// <remarks>Shared by every such request, so its headers tolerate hooks writing from several threads.</remarks>
        public static readonly Response DoNotConvertNancyResponseToResponse =
            new Response { Headers = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
    }
}

namespace Nancy.Hosting.Self.DalnebexCustomisations
{
    /// <summary>
    /// Maps the Windows user name the listener authenticated (Negotiate) to a user. When one is
    /// registered in the application container, the engine sets Context.CurrentUser with it.
    /// </summary>
    public interface IEnhancedWinAuthUserMapper
    {
        /// <summary>The user for a Windows name (DOMAIN\name), or null.</summary>
        IUserIdentity GetUserFromWindowsUsername(string windowsUserName);
    }
}
