/*
 * Runs the Sentiment140 connector through RunTable against a JSON answer from FakeApi, checking
 * that a polarity is read into a score with status OK and that an empty text is refused before any
 * call.
 */
using System;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

public class TextAnalyserSentiment140ConnectorTests
{
    [Fact]
    public void SentimentScoresThePolarityOfTheText()
    {
        var text = "Me encanta la lluvia";
        // The fake echoes the text with polarity 4 inside a data array.
        using (var api = new FakeApi(call => FakeApi.Reply("{\"data\":[{\"text\":\"" + text + "\",\"polarity\":4,\"meta\":{\"language\":\"es\"}}]}")))
        {
            var row = ConnectorFactoryTests.RunTable("TextAnalyser_Sentiment140Connector", "table=Sentiment&Language=es&text=" + Web.UrlEncode(text)).GetRowsThreadSafe(0).Single();

            Assert.Equal(text, row["text"].ToString());
            // Polarity 4 is expected to come out as a score of 1.
            Assert.Equal(1, Convert.ToInt32(row["score"]));
            Assert.Equal("OK", row["status"].ToString());
            var call = api.Calls.Single();
            Assert.StartsWith("https://api.sentiment140.com/api/bulkClassifyJson?", call.Url);
            // Spaces are removed before the check, so the language entry may be serialized with
            // any spacing.
            Assert.Contains("\"language\":\"es\"", call.Body.Replace(" ", ""));
        }
    }

    [Fact]
    public void AnEmptyTextIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{\"data\":[]}")))
        {
            // No key is passed in this test, so the refusal comes from the empty text alone.
            var ex = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("TextAnalyser_Sentiment140Connector", "table=Sentiment&text="));

            Assert.Equal("text", ex.ParameterKey);
            Assert.Empty(api.Calls);
        }
    }
}
