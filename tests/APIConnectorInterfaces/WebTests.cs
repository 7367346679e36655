/*
 * Tests the web helpers. They recognise addresses that point at this machine, encode and parse
 * form and query strings, and dig the status, body and headers of an HTTP error out of nested
 * exceptions, using a LocalHttpServer that answers with a fixed reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using Xunit;

public class WebTests
{
    [Theory]
    [InlineData("http://localhost:8080/x", true)]
    [InlineData("https://api.localhost/", true)]
    [InlineData("http://127.0.0.2/", true)]
    [InlineData("http://0x7f.1/", true)]
    [InlineData("http://[::1]:81/", true)]
    [InlineData("http://[::ffff:127.0.0.1]/", true)]
    [InlineData("http://0.0.0.0/", true)]
    [InlineData("localhost/path", true)]
    [InlineData("https://api.github.com/user", false)]
    [InlineData("http://10.0.0.1/", false)]
    [InlineData("http://localhost.example.com/", false)]
    public void IsUriLocalHostSpotsThisMachineInAnyNotation(string url, bool expected)
    {
        Assert.Equal(expected, Web.IsUriLocalHost(url));
    }

    [Fact]
    public void QueryStringsAndFormBodiesRoundTrip()
    {
        var form = Web.GetHttpPostString(new Dictionary<string, string> { { "a b", "x&y=z" }, { "c", "é+" } });
        // A space becomes %20, & and = are escaped, é is written as its two UTF-8 bytes, and +
        // becomes %2B so no decoder can read it as a space.
        Assert.Equal("a%20b=x%26y%3Dz&c=%C3%A9%2B", form);

        // The second argument decides whether + in a raw value means a space: false keeps "1+2",
        // while true gives "1 2".
        var parsed = Web.ParseQueryString("?" + form + "&p=1+2", false);
        Assert.Equal("x&y=z", parsed["a b"]);
        Assert.Equal("é+", parsed["c"]);
        Assert.Equal("1+2", parsed["p"]);
        Assert.Equal("1 2", Web.ParseQueryString("p=1+2", true)["p"]);
    }

    [Fact]
    public void ErrorBodyIsReadOnceAndFoundThroughWrappingExceptions()
    {
        using (var server = new LocalHttpServer(r => new LocalHttpServer.Reply { Status = 429, Body = "{\"error\":\"slow down\"}", Headers = { { "Retry-After", "7" } } }))
        {
            // The 429 reply makes HttpWebRequestGet throw a WebException.
            var webEx = Assert.Throws<WebException>(() => Web.HttpWebRequestGet(server.Url + "/items"));
            var wrapped = new APIConnectorException("failed", this, new InvalidOperationException("outer", webEx));

            // The WebException is found two levels down the inner-exception chain of the wrapper.
            var first = WebExceptionDetails.FindAndParseWebException(wrapped);
            var second = WebExceptionDetails.FindAndParseWebException(webEx);

            Assert.Same(webEx, first.WebException);
            Assert.Equal(429, first.StatusCode);
            Assert.Equal("{\"error\":\"slow down\"}", first.ResponseBody);
            // A second parse of the same WebException yields the same body, so reading it the
            // first time did not leave it empty.
            Assert.Equal(first.ResponseBody, second.ResponseBody);
            // The header name is matched without case.
            Assert.Equal("7", second.ResponseHeader("retry-after"));
            Assert.Contains("slow down", second.GetAsSummaryString());
            // With no WebException anywhere in the chain, the result is null.
            Assert.Null(WebExceptionDetails.FindAndParseWebException(new Exception("no web")));
        }
    }
}
