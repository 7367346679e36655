/*
 * Drives HttpHelper against a LocalHttpServer on 127.0.0.1. The first test uses a retry strategy
 * that retries only a 503. The second follows a 400 response body into the thrown exception and
 * checks the method, body and header the server received. The third checks that localhost is
 * refused unless it is allowed.
 */
using System;
using System.Threading;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using Xunit;

public class HttpHelperTests
{
    /// <summary>
    /// allowLocalHostAccess has to be true because LocalHttpServer listens on 127.0.0.1.
    /// </summary>
    private static IHttpHelper NewHelper() => new HttpHelper(new TestLogger(), false, allowLocalHostAccess: true);

    [Fact]
    public void GetIsRetriedAfter503AndThenSucceeds()
    {
        int calls = 0;
        // Interlocked keeps the count correct because the server's handler runs on its own task.
        // Only the first call gets the 503.
        using (var server = new LocalHttpServer(r => Interlocked.Increment(ref calls) == 1
            ? new LocalHttpServer.Reply { Status = 503, Body = "busy" }
            : new LocalHttpServer.Reply { Body = "{\"ok\":true}" }))
        {
            var http = NewHelper();
            // The strategy decides from the parsed status code: 503 is retried, while any other
            // code, or no web exception at all (null), is not.
            http.SetRetryStrategy(() => new SimpleRetryWebRequestStrategy(ex => WebExceptionDetails.FindAndParseWebException(ex)?.StatusCode == 503));

            Assert.Equal("{\"ok\":true}", http.Get(server.Url + "/data"));
            Assert.Equal(2, calls);
        }
    }

    [Fact]
    public void ErrorBodyReachesTheCallersException()
    {
        using (var server = new LocalHttpServer(r => new LocalHttpServer.Reply { Status = 400, Body = "{\"message\":\"bad field x\"}" }))
        {
            var http = NewHelper();
            // The handler copies the state argument passed to MakeRequest ("s1") into a header,
            // and the server's record of the request shows it.
            http.ConfigureRequest += (s, e) => e.WebRequest.Headers["X-State"] = (string)e.State;

            var ex = Assert.Throws<APIConnectorException>(() => http.MakeRequest(eHTTPMethod.POST, server.Url + "/items", "{}", "s1"));

            // HttpHelper has parsed the same WebException already, for its log and retry decision.
            var details = WebExceptionDetails.FindAndParseWebException(ex);
            Assert.Equal(400, details.StatusCode);
            Assert.Equal("{\"message\":\"bad field x\"}", details.ResponseBody);
            Assert.True(server.Requests.TryDequeue(out var received));
            Assert.Equal("s1", received.Headers["X-State"]);
            Assert.Equal("{}", received.Body);
            Assert.Equal("POST", received.Method);
        }
    }

    [Fact]
    public void LocalhostIsRefusedUnlessAllowed()
    {
        IHttpHelper http = new HttpHelper(new TestLogger(), false);
        // Without allowLocalHostAccess, a loopback address is rejected with an
        // APIConnectorException whose message mentions localhost.
        var ex = Assert.Throws<APIConnectorException>(() => http.Get("http://127.0.0.1:9/x"));
        Assert.Contains("localhost", ex.Message);
    }
}
