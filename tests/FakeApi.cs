using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;

/// <summary>
/// Answers the connectors' HttpHelper calls in-process through Injected.ApiRequestInterceptor: each call is
/// handed to the test's answer, which a LocalHttpServer sends back, so the connector reads real responses
/// (status, headers, body) and an error status reaches it as the WebException the network would give.
/// Only calls made in the creating test's flow (and the threads it starts) are answered, so tests that
/// run alongside reach their own servers. Dispose ends the answering.
/// </summary>
public sealed class FakeApi : IHTTPRequestInterceptor, IDisposable
{
    public sealed class Call
    {
        public eHTTPMethod Method;
        public string Url;
        public string Body;
    }

    private static readonly AsyncLocal<FakeApi> Current = new AsyncLocal<FakeApi>();

    private readonly Func<Call, LocalHttpServer.Reply> _answer;
    private readonly ConcurrentDictionary<string, Call> _pending = new ConcurrentDictionary<string, Call>();
    private readonly LocalHttpServer _server;

    public ConcurrentQueue<Call> Calls { get; } = new ConcurrentQueue<Call>();

    /// <summary>
    /// Google's token endpoint is called through Helpers.Web, which bypasses HttpHelper and its
    /// interceptor: requests to it go to the current FakeApi's server and are answered and
    /// recorded like the others.
    /// </summary>
    static FakeApi()
    {
        Injected.ApiRequestInterceptor = new ToCurrentFakeApi();
        WebRequest.RegisterPrefix("https://www.googleapis.com/oauth2/", new ToCurrentFakeApi());
    }

    public FakeApi(Func<Call, LocalHttpServer.Reply> answer)
    {
        _answer = answer;
        _server = new LocalHttpServer(r => _answer(r.Headers["X-Fake-Url"] == null ? _pending[r.Headers["X-Fake-Call"]] : Record(r)));
        Current.Value = this;
    }

    public static LocalHttpServer.Reply Reply(string body, int status = 200, string contentType = "application/json; charset=utf-8")
        => new LocalHttpServer.Reply { Body = body, Status = status, ContentType = contentType };

    private sealed class ToCurrentFakeApi : IHTTPRequestInterceptor, IWebRequestCreate
    {
        public IHttpHelperBasicResponse OnBeforeRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt)
            => Current.Value?.OnBeforeRunningHTTPRequest(method, url, postData, state, attempt);

        public void OnAfterRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt, IHttpHelperBasicResponse result)
        {
        }

        public WebRequest Create(Uri uri)
        {
            var api = Current.Value;
            if (api == null)
                return WebRequest.CreateDefault(uri);
            var request = WebRequest.CreateDefault(new Uri(api._server.Url + "/"));
            request.Headers["X-Fake-Url"] = uri.ToString();
            return request;
        }
    }

    private Call Record(LocalHttpServer.Received r)
    {
        var call = new Call { Method = (eHTTPMethod)Enum.Parse(typeof(eHTTPMethod), r.Method), Url = r.Headers["X-Fake-Url"], Body = r.Body };
        Calls.Enqueue(call);
        return call;
    }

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
        Current.Value = null;
        _server.Dispose();
    }
}
