/*
 * Runs the Repustate text analyser through RunTable against XML answers from FakeApi, with the API
 * key master-encrypted as a load URL carries it. The tests check a single sentiment call, a
 * batched request in which each argument set is scored on its own and keeps its row keys, and the
 * refusal of an empty text before any call.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Tables_and_Data;
using Xunit;

public class TextAnalyserRepustateConnectorTests
{
    // The API key is an encrypted parameter: a load URL carries it as the UI encrypted it.
    private static readonly string Key = "&apiKey=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("rk1"));

    [Fact]
    public void SentimentPostsTheTextAndReadsTheScore()
    {
        // The answer is XML, so the reply is served as application/xml.
        using (var api = new FakeApi(call => FakeApi.Reply("<repustate version=\"4\"><status>OK</status><language_read>fr</language_read><score>-0.4225</score></repustate>", 200, "application/xml")))
        {
            var row = ConnectorFactoryTests.RunTable("TextAnalyser_RepustateConnector", "table=Sentiment&language=fr&text=" + Web.UrlEncode("Le service était lent") + Key).GetRowsThreadSafe(0).Single();

            Assert.Equal(-0.4225m, Convert.ToDecimal(row["score"]));
            Assert.Equal("OK", row["status"].ToString());
            var call = api.Calls.Single();
            // The decrypted key goes into the URL path, not into the body.
            Assert.Equal("https://api.repustate.com/v4/rk1/score.xml", call.Url);
            // The text comes first, percent-encoded as UTF-8 so that é becomes %C3%A9, followed by
            // lang.
            Assert.Equal("text=Le%20service%20%C3%A9tait%20lent&lang=fr", call.Body);
        }
    }

    [Fact]
    public void ABatchedSentimentScoresEachRowUnderItsKeys()
    {
        // A batched request carries one NameValueCollection per input row; rowKey and rowKey2 are
        // expected back unchanged on that row's output.
        var info = new AdditionalRequestInfo("test") { RequestType = eRequestType.BatchedRequest };
        info.BatchedArgs.Add(new NameValueCollection { ["text"] = "great", ["rowKey"] = "r1", ["rowKey2"] = "a" });
        info.BatchedArgs.Add(new NameValueCollection { ["text"] = "awful", ["rowKey"] = "r2", ["rowKey2"] = "b" });
        // The score depends on whether the posted body contains great, so two different scores
        // show that each row's text was sent separately.
        using (new FakeApi(call => FakeApi.Reply("<repustate version=\"4\"><score>" + (call.Body.Contains("great") ? "0.9" : "-0.8") + "</score></repustate>", 200, "application/xml")))
        {
            var rows = ConnectorFactoryTests.RunTable("TextAnalyser_RepustateConnector", "table=Sentiment&text=great" + Key, info).GetRowsThreadSafe(0);

            // Rows keep the batch order, and status is OK even though this reply has no status
            // element.
            Assert.Equal(new[] { "r1|a|OK|0.9", "r2|b|OK|-0.8" }, rows.Select(r => $"{r["rowKey"]}|{r["rowKey2"]}|{r["status"]}|{r["score"]}"));
        }
    }

    [Fact]
    public void AnEmptyTextIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("<repustate/>", 200, "application/xml")))
        {
            // The Entities table is refused for the empty text just as Sentiment would be, before
            // any request.
            var ex = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("TextAnalyser_RepustateConnector", "table=Entities&text=" + Key));

            Assert.Equal("text", ex.ParameterKey);
            Assert.Empty(api.Calls);
        }
    }
}
