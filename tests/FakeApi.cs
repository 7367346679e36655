using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces;
using Xunit;

// The interceptor and the registered prefixes are process-wide: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Answers the connectors' HttpHelper calls in-process through Injected.ApiRequestInterceptor: each call is
/// handed to the test's answer, which a LocalHttpServer sends back, so the connector reads real responses
/// (status, headers, body) and an error status reaches it as the WebException the network would give.
/// Calls that don't go through HttpHelper (OAuth token requests made with Helpers.Web, WCF clients) are
/// answered too for the token hosts below, the hosts given to the constructor and the prefixes given to
/// Redirect. Only calls made in the creating test's flow are answered; Dispose ends the answering.
/// </summary>
public sealed class FakeApi : IHTTPRequestInterceptor, IDisposable
{
    public sealed class Call
    {
        public eHTTPMethod Method;
        public string Url;
        public string Body;
        /// <summary>
        /// The state object HttpHelper hands to the connector's request configuration (e.g. the headers to add).
        /// </summary>
        public object State;
    }

    public const string Collection = FakeApiCollection.Name;

    private static readonly string[] TokenPrefixes = { "https://www.googleapis.com/oauth2/", "https://login.microsoftonline.com/", "https://api.box.com/oauth2/" };
    private static readonly AsyncLocal<FakeApi> Current = new AsyncLocal<FakeApi>();
    private static readonly Router ToCurrent = new Router();

    private readonly Func<Call, LocalHttpServer.Reply> _answer;
    private readonly ConcurrentDictionary<string, Call> _pending = new ConcurrentDictionary<string, Call>();
    private readonly LocalHttpServer _server;

    public ConcurrentQueue<Call> Calls { get; } = new ConcurrentQueue<Call>();

    static FakeApi()
    {
        Injected.ApiRequestInterceptor = ToCurrent;
        foreach (var prefix in TokenPrefixes)
            Redirect(prefix);
    }

    public FakeApi(Func<Call, LocalHttpServer.Reply> answer, params string[] webHelperHosts)
    {
        _answer = answer;
        _server = new LocalHttpServer(r =>
        {
            var call = _pending[r.Headers["X-Fake-Call"]];
            if (r.Headers["X-Fake-Web"] != null)
            {
                call.Method = (eHTTPMethod)Enum.Parse(typeof(eHTTPMethod), r.Method);
                call.Body = r.Body;
                Calls.Enqueue(call);
            }
            return _answer(call);
        });
        Current.Value = this;
        foreach (var host in webHelperHosts)
            Redirect("https://" + host + "/");
    }

    /// <summary>
    /// Sends every WebRequest for the prefix (e.g. "https://adwords.google.com/") to the current FakeApi.
    /// </summary>
    public static void Redirect(string prefix) => WebRequest.RegisterPrefix(prefix, ToCurrent);

    public static LocalHttpServer.Reply Reply(string body, int status = 200, string contentType = "application/json; charset=utf-8")
        => new LocalHttpServer.Reply { Body = body, Status = status, ContentType = contentType };

    public IHttpHelperBasicResponse OnBeforeRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt)
    {
        var call = new Call
        {
            Method = method,
            Url = url,
            Body = postData is byte[] bytes ? Encoding.UTF8.GetString(bytes) : postData as string,
            State = state
        };
        Calls.Enqueue(call);
        var request = ToServer(call);
        var cookies = new CookieContainer();
        request.CookieContainer = cookies;
        return new HttpHelperBasicResponse(request.GetResponse(), cookies);
    }

    /// <summary>
    /// A request to this FakeApi's server that carries the call; a redirected WebRequest's call is recorded when it
    /// arrives (a WebRequest that HttpHelper creates and the interceptor then answers is never sent).
    /// </summary>
    private HttpWebRequest ToServer(Call call)
    {
        var id = Guid.NewGuid().ToString("N");
        _pending[id] = call;
        var request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(_server.Url + "/"));
        request.Proxy = null;
        // A redirected request whose body is written but which the interceptor then answers keeps its connection
        // (its response is never read), so the server's connection limit is lifted.
        request.ServicePoint.ConnectionLimit = int.MaxValue;
        request.Headers["X-Fake-Call"] = id;
        return request;
    }

    public void OnAfterRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt, IHttpHelperBasicResponse result)
    {
    }

    public void Dispose()
    {
        Current.Value = null;
        _server.Dispose();
    }

    /// <summary>
    /// Hands HttpHelper's calls and the redirected WebRequests to the current test's FakeApi; without one they go out.
    /// </summary>
    private sealed class Router : IHTTPRequestInterceptor, IWebRequestCreate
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
            var request = api.ToServer(new Call { Url = uri.ToString() });
            request.Headers["X-Fake-Web"] = "1";
            return request;
        }
    }
}

/// <summary>
/// Test classes that use FakeApi join this collection ([Collection(FakeApi.Collection)]).
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class FakeApiCollection
{
    public const string Name = "FakeApi";
}
