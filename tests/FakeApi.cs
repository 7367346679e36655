using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;
using Xunit;

// The interceptor is process-wide: a test that sets it must not run beside the tests of HttpHelper.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Answers the connectors' HttpHelper calls in-process through Injected.ApiRequestInterceptor: each call is
/// handed to the test's answer, which a LocalHttpServer sends back, so the connector reads real responses
/// (status, headers, body) and an error status reaches it as the WebException the network would give.
/// Calls that don't go through HttpHelper (WCF clients) reach it through Redirect, for the hosts that a test names.
/// Dispose removes the interceptor.
/// </summary>
public sealed class FakeApi : IHTTPRequestInterceptor, IDisposable
{
    public sealed class Call
    {
        public eHTTPMethod Method;
        public string Url;
        public string Body;
    }

    private readonly Func<Call, LocalHttpServer.Reply> _answer;
    private readonly ConcurrentDictionary<string, Call> _pending = new ConcurrentDictionary<string, Call>();
    private readonly LocalHttpServer _server;

    public ConcurrentQueue<Call> Calls { get; } = new ConcurrentQueue<Call>();

    public FakeApi(Func<Call, LocalHttpServer.Reply> answer)
    {
        _answer = answer;
        _server = new LocalHttpServer(r => _answer(r.Headers["X-Fake-Call"] != null ? _pending[r.Headers["X-Fake-Call"]] : Record(r)));
        Injected.ApiRequestInterceptor = this;
        _current = this;
    }

    private static FakeApi _current;

    private Call Record(LocalHttpServer.Received r)
    {
        var call = new Call { Method = r.Method == "GET" ? eHTTPMethod.GET : eHTTPMethod.POST, Url = r.Headers["X-Fake-Url"], Body = r.Body };
        Calls.Enqueue(call);
        return call;
    }

    /// <summary>
    /// Sends every WebRequest for the prefix (e.g. "https://adwords.google.com/") to the current FakeApi.
    /// </summary>
    public static void Redirect(string prefix) => WebRequest.RegisterPrefix(prefix, new Redirector());

    private sealed class Redirector : IWebRequestCreate
    {
        public WebRequest Create(Uri uri)
        {
            var request = WebRequest.CreateHttp(_current._server.Url + uri.PathAndQuery);
            request.Proxy = null;
            request.Headers["X-Fake-Url"] = uri.ToString();
            return request;
        }
    }

    public static LocalHttpServer.Reply Reply(string body, int status = 200, string contentType = "application/json; charset=utf-8")
        => new LocalHttpServer.Reply { Body = body, Status = status, ContentType = contentType };

    public IHttpHelperBasicResponse OnBeforeRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt)
    {
        var call = new Call
        {
            Method = method,
            Url = url,
            Body = postData is byte[] bytes ? Encoding.UTF8.GetString(bytes) : postData as string
        };
        Calls.Enqueue(call);
        var id = Guid.NewGuid().ToString("N");
        _pending[id] = call;
        var request = (HttpWebRequest)WebRequest.Create(_server.Url + "/");
        request.Proxy = null;
        request.Headers["X-Fake-Call"] = id;
        var cookies = new CookieContainer();
        request.CookieContainer = cookies;
        return new HttpHelperBasicResponse(request.GetResponse(), cookies);
    }

    public void OnAfterRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt, IHttpHelperBasicResponse result)
    {
    }

    public void Dispose()
    {
        Injected.ApiRequestInterceptor = null;
        _server.Dispose();
    }
}
