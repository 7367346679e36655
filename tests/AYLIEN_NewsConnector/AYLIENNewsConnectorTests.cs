using System.Collections.Generic;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using Xunit;

/// <summary>
/// The first news version is catalogued but left out by StandaloneFilter, so it is created here by the factory
/// with a filter that lets it through, and run with a load URL's parameters as RunTable runs the others.
/// </summary>
public class AYLIENNewsConnectorTests
{
    private class LetThrough : IConnectorFilter
    {
        public bool Allow(string connectorId) => true;
    }

    private static DummyTableWriter Run(string loadUrlQuery)
    {
        var wrapper = new ConnectorFactory(new LetThrough()).CreateConnectorWrapper("AYLIEN_NewsConnector", ConnectorCfgBuilder.StandaloneTestServices);
        var query = Web.ParseQueryString(loadUrlQuery, true);
        var writer = new DummyTableWriter();
        wrapper.Connector.OnRequestTable(new RequestPackage(query["table"], eEnvironment.DataRequest, false, writer, new DummyProgress(), null) { QueryParams = query });
        return writer;
    }

    /// <summary>The app id and key are encrypted parameters: a load URL carries them as the UI encrypted them.</summary>
    private static string Credentials(string appKey)
        => "&appId=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("id1")) + "&appKey=" + Web.UrlEncode(QwcHelpers.MasterEncrypt(appKey));

    [Fact]
    public void SearchFollowsTheCursorUntilMaxResults()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("cursor=c2")
            ? "{\"stories\":[{\"id\":3,\"title\":\"Third\"},{\"id\":4,\"title\":\"Fourth\"}],\"next_page_cursor\":\"c3\"}"
            : "{\"stories\":[{\"id\":1,\"title\":\"First\",\"source\":{\"name\":\"Daily\"},\"keywords\":[\"a\",\"b\"],\"sentiment\":{\"body\":{\"polarity\":\"positive\",\"score\":0.9}}},{\"id\":2,\"title\":\"Second\"}],\"next_page_cursor\":\"c2\"}")))
        {
            var writer = Run("table=Search&text=startup&maxResults=3" + Credentials("key1"));

            var rows = writer.GetRowsThreadSafe(0);
            Assert.Equal(new[] { "First", "Second", "Third" }, rows.Select(r => r["title"].ToString()));
            Assert.Equal("Daily", rows[0]["source_name"].ToString());
            Assert.Equal("positive", rows[0]["sentiment_body_polarity"].ToString());
            var calls = api.Calls.ToList();
            Assert.Equal(2, calls.Count);
            Assert.StartsWith("https://api.newsapi.aylien.com/api/v1/stories?text=startup&per_page=3", calls[0].Url);
            Assert.DoesNotContain("language%5B%5D=", calls[0].Url);
        }
    }

    [Fact]
    public void CanAuthenticateReportsTheApisRefusal()
    {
        using (new FakeApi(call => FakeApi.Reply("{\"errors\":[{\"detail\":\"Authentication failed\"}]}", 401)))
        {
            var row = Run("table=CanAuthenticate" + Credentials("wrong")).GetRowsThreadSafe(0).Single();

            Assert.Equal("false", row["authenticated"].ToString());
            Assert.Contains("401", row["error_message"].ToString());
        }
    }
}
