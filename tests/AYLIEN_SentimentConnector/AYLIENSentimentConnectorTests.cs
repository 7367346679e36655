using System;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

public class AYLIENSentimentConnectorTests
{
    // The app id and key are encrypted parameters: a load URL carries them as the UI encrypted them.
    private static readonly string Credentials =
        "&appId=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("id1")) + "&appKey=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("key1"));

    [Fact]
    public void SentimentPostsTheTextAndReadsThePolarity()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(
            "<result><polarity>negative</polarity><subjectivity>subjective</subjectivity><text>I hate rain</text><polarity_confidence>0.875</polarity_confidence><subjectivity_confidence>0.5</subjectivity_confidence></result>", 200, "text/xml")))
        {
            var row = ConnectorFactoryTests.RunTable("AYLIEN_SentimentConnector", "table=Sentiment&text=" + Web.UrlEncode("I hate rain") + Credentials).GetRowsThreadSafe(0).Single();

            Assert.Equal("negative", row["polarity"].ToString());
            Assert.Equal(0.875, Convert.ToDouble(row["polarity_confidence"]));
            var call = api.Calls.Single();
            Assert.Equal("https://api.aylien.com/api/v1/sentiment", call.Url);
            Assert.Contains("text=I%20hate%20rain", call.Body);
            Assert.Contains("mode=tweet", call.Body);
        }
    }

    [Fact]
    public void SentimentWithAnEmptyTextAndNoUrlIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("<result/>", 200, "text/xml")))
        {
            var ex = Assert.ThrowsAny<APIConnectorException>(() => ConnectorFactoryTests.RunTable("AYLIEN_SentimentConnector", "table=Sentiment&text=" + Credentials));

            Assert.StartsWith("You should enter a value for at least one of the following: Text,Url.", ex.Message);
            Assert.Empty(api.Calls);
        }
    }
}
