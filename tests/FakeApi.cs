using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;

/// <summary>
/// Answers the connectors' HttpHelper calls in-process through Injected.ApiRequestInterceptor: each call is
/// handed to the test's answer, which a LocalHttpServer sends back, so the connector reads real responses
/// (status, headers, body) and an error status reaches it as the WebException the network would give.
/// Dispose removes the interceptor. The OAuth2 implementations fetch tokens with plain Helpers.Web requests,
/// which no interceptor sees: requests to the token hosts below are sent to the live FakeApi's answer too.
/// </summary>
public sealed class FakeApi : IHTTPRequestInterceptor, IDisposable
{
    /// <summary>
    /// The interceptor is process-wide: tests that use FakeApi join this collection, which runs alone.
    /// </summary>
    public const string Collection = "FakeApi";

    public sealed class Call
    {
        public eHTTPMethod Method;
        public string Url;
        public string Body;
    }

    private static readonly string[] TokenHosts = { "https://login.microsoftonline.com/", "https://api.box.com/oauth2/", "https://www.googleapis.com/oauth2/" };
    private static volatile FakeApi _live;

    static FakeApi()
    {
        foreach (var host in TokenHosts)
            WebRequest.RegisterPrefix(host, new TokenRequestCreator());
    }

    /// <summary>
    /// A request to a token host goes to the live FakeApi's server (the call is recorded there, when its method
    /// and body are known); without a live FakeApi it is the ordinary request.
    /// </summary>
    private sealed class TokenRequestCreator : IWebRequestCreate
    {
        public WebRequest Create(Uri uri)
        {
            var api = _live;
            if (api == null)
                return WebRequest.CreateDefault(uri);
            var id = Guid.NewGuid().ToString("N");
            api._pendingTokenCalls[id] = new Call { Url = uri.ToString() };
            var request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(api._server.Url + "/"));
            request.Proxy = null;
            request.Headers["X-Fake-Call"] = id;
            return request;
        }
    }

    private readonly Func<Call, LocalHttpServer.Reply> _answer;
    private readonly ConcurrentDictionary<string, Call> _pending = new ConcurrentDictionary<string, Call>();
    private readonly ConcurrentDictionary<string, Call> _pendingTokenCalls = new ConcurrentDictionary<string, Call>();
    private readonly LocalHttpServer _server;

    public ConcurrentQueue<Call> Calls { get; } = new ConcurrentQueue<Call>();

    public FakeApi(Func<Call, LocalHttpServer.Reply> answer)
    {
        _answer = answer;
        _server = new LocalHttpServer(r =>
        {
            if (!_pendingTokenCalls.TryRemove(r.Headers["X-Fake-Call"], out var call))
                return _answer(_pending[r.Headers["X-Fake-Call"]]);
            call.Method = (eHTTPMethod)Enum.Parse(typeof(eHTTPMethod), r.Method);
            call.Body = r.Body;
            Calls.Enqueue(call);
            return _answer(call);
        });
        Injected.ApiRequestInterceptor = this;
        _live = this;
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
        _live = null;
        _server.Dispose();
    }
}

[Xunit.CollectionDefinition(FakeApi.Collection, DisableParallelization = true)]
public class FakeApiCollection
{
}
