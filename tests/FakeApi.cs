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
/// Tests run in parallel: each call goes to the FakeApi of the test that makes it, other calls go on
/// as usual. Hosts named in the constructor also get their Helpers.Web calls (an OAuth
/// implementation's token and user requests) answered. Dispose ends the answering.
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
    private static readonly AsyncLocal<FakeApi> Active = new AsyncLocal<FakeApi>();
    private static readonly Router ActiveRouter = new Router();

    public ConcurrentQueue<Call> Calls { get; } = new ConcurrentQueue<Call>();

    public FakeApi(Func<Call, LocalHttpServer.Reply> answer, params string[] webHelperHosts)
    {
        _answer = answer;
        _server = new LocalHttpServer(r =>
        {
            var call = _pending[r.Headers["X-Fake-Call"]];
            call.Body = call.Body ?? r.Body;
            if (r.Headers["X-Fake-Web"] != null)
            {
                call.Method = (eHTTPMethod)Enum.Parse(typeof(eHTTPMethod), r.Method);
                Calls.Enqueue(call);
            }
            return _answer(call);
        });
        Active.Value = this;
        Injected.ApiRequestInterceptor = ActiveRouter;
        foreach (var host in webHelperHosts)
            WebRequest.RegisterPrefix("https://" + host + "/", ActiveRouter);
    }

    private sealed class Router : IHTTPRequestInterceptor, IWebRequestCreate
    {
        public IHttpHelperBasicResponse OnBeforeRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt)
            => Active.Value?.OnBeforeRunningHTTPRequest(method, url, postData, state, attempt);

        public void OnAfterRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt, IHttpHelperBasicResponse result)
        {
        }

        public WebRequest Create(Uri uri)
        {
            var api = Active.Value ?? throw new WebException("No FakeApi answers " + uri);
            // Recorded when sent: HttpHelper also creates requests it then hands to the interceptor.
            var request = api.Redirect(new Call { Url = uri.ToString() }, false);
            request.Headers["X-Fake-Web"] = "1";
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
        var request = Redirect(call, true);
        var cookies = new CookieContainer();
        request.CookieContainer = cookies;
        return new HttpHelperBasicResponse(request.GetResponse(), cookies);
    }

    private HttpWebRequest Redirect(Call call, bool record)
    {
        if (record)
            Calls.Enqueue(call);
        var id = Guid.NewGuid().ToString("N");
        _pending[id] = call;
        var request = (HttpWebRequest)WebRequest.Create(_server.Url + "/");
        request.Proxy = null;
        request.Headers["X-Fake-Call"] = id;
        return request;
    }

    public void OnAfterRunningHTTPRequest(eHTTPMethod method, string url, object postData, object state, int attempt, IHttpHelperBasicResponse result)
    {
    }

    public void Dispose()
    {
        Active.Value = null;
        _server.Dispose();
    }
}
