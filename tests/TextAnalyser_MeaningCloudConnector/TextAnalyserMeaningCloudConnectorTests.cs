/*
 * Runs the MeaningCloud text analyser through RunTable, with FakeApi serving the same canned
 * sentiment analysis to every call. That one answer feeds three tables, each picking its own part
 * of it: the document-level fields, one row per sentence, or the top-level entity list. The second
 * test checks that an empty text is refused before any call, and that a status code other than 0
 * in the body fails the table and makes CanAuthenticate report false.
 */
using System;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

public class TextAnalyserMeaningCloudConnectorTests
{
    // The key is an encrypted parameter: a load URL carries it as the UI encrypted it.
    private static readonly string Key = "&key=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("key1"));

    /// <summary>
    /// Status code 0 with msg OK marks success; the top level carries the overall result,
    /// sentence_list holds two sentences with offsets inip and endp, and the top-level entity list
    /// holds one entity, separate from the one nested in the first sentence.
    /// </summary>
    private const string Analysis = "{\"status\":{\"code\":\"0\",\"msg\":\"OK\",\"credits\":\"1\"},\"model\":\"general_en\",\"score_tag\":\"P\",\"agreement\":\"DISAGREEMENT\",\"subjectivity\":\"SUBJECTIVE\",\"confidence\":\"86\",\"irony\":\"NONIRONIC\","
        + "\"sentence_list\":[{\"text\":\"The food was great.\",\"inip\":\"0\",\"endp\":\"18\",\"bop\":\"y\",\"confidence\":\"100\",\"score_tag\":\"P+\",\"agreement\":\"AGREEMENT\",\"sentimented_entity_list\":[{\"form\":\"food\",\"id\":\"x\",\"type\":\"Top\",\"score_tag\":\"P+\"}]},"
        + "{\"text\":\"The service was slow.\",\"inip\":\"20\",\"endp\":\"40\",\"bop\":\"n\",\"confidence\":\"94\",\"score_tag\":\"N\",\"agreement\":\"AGREEMENT\"}],"
        + "\"sentimented_entity_list\":[{\"form\":\"Lisbon\",\"id\":\"7a6c\",\"type\":\"Top>Location>GeoPoliticalEntity>City\",\"score_tag\":\"P\"}],"
        + "\"sentimented_concept_list\":[{\"form\":\"service\",\"id\":\"2d3f\",\"type\":\"Top>Organization\",\"score_tag\":\"N\"}]}";

    [Fact]
    public void TheTablesSelectTheirPartOfOneAnalysis()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(Analysis)))
        {
            var text = "&text=" + Web.UrlEncode("The food was great. The service was slow.");
            // Each of the three runs posts the text again, so the recorded calls come in run
            // order.
            var overall = ConnectorFactoryTests.RunTable("TextAnalyser_MeaningCloudConnector", "table=SentimentOverall" + text + Key).GetRowsThreadSafe(0).Single();
            var sentences = ConnectorFactoryTests.RunTable("TextAnalyser_MeaningCloudConnector", "table=SentimentBySentence&language=es" + text + Key).GetRowsThreadSafe(0);
            var entity = ConnectorFactoryTests.RunTable("TextAnalyser_MeaningCloudConnector", "table=SentimentByEntity" + text + Key).GetRowsThreadSafe(0).Single();

            Assert.Equal("OK", overall["status"].ToString());
            // score_tag P expands to positive; by the same mapping, P+ becomes strong positive and
            // N becomes negative.
            Assert.Equal("positive", overall["score_tag_expanded"].ToString());
            Assert.Equal(86, Convert.ToInt32(overall["confidence"]));
            Assert.Equal(new[] { "strong positive", "negative" }, sentences.Select(s => s["score_tag_expanded"].ToString()));
            Assert.Equal(20, Convert.ToInt32(sentences[1]["inip"]));
            // The entity table reads the top-level list only, so its single row is the city
            // entity, not the one nested in the first sentence.
            Assert.Equal("Lisbon", entity["form"].ToString());
            // The second recorded call belongs to the SentimentBySentence run, the only one given
            // language=es, which is why the body carries lang=es.
            var call = api.Calls.ToList()[1];
            Assert.Equal("https://api.meaningcloud.com/sentiment-2.1", call.Url);
            // The form-encoded body carries the decrypted key, and spaces may come as +, so they
            // are turned into %20 before the comparison.
            Assert.Equal("key=key1&lang=es&txt=The%20food%20was%20great.%20The%20service%20was%20slow.", call.Body.Replace("+", "%20"));
        }
    }

    [Fact]
    public void AnEmptyTextIsRefusedAndAStatusOtherThanZeroIsTheServicesRefusal()
    {
        // Every call returns status code 100 with Operation denied and no credits.
        using (var api = new FakeApi(call => FakeApi.Reply("{\"status\":{\"code\":\"100\",\"msg\":\"Operation denied\",\"credits\":\"0\"}}")))
        {
            // text= is empty, so the parameter check throws with ParameterKey text before any
            // request.
            var empty = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("TextAnalyser_MeaningCloudConnector", "table=SentimentOverall&text=" + Key));
            Assert.Equal("text", empty.ParameterKey);
            Assert.Empty(api.Calls);

            // ThrowsAny also accepts subclasses of APIConnectorException; the message must carry
            // the service's msg.
            var refused = Assert.ThrowsAny<APIConnectorException>(() => ConnectorFactoryTests.RunTable("TextAnalyser_MeaningCloudConnector", "table=SentimentOverall&text=Hello" + Key));
            Assert.Contains("Operation denied", refused.Message);
            // With the same refusing answer, CanAuthenticate reports false rather than throwing.
            var auth = ConnectorFactoryTests.RunTable("TextAnalyser_MeaningCloudConnector", "table=CanAuthenticate" + Key).GetRowsThreadSafe(0).Single();
            Assert.Equal("false", auth["authenticated"].ToString());
        }
    }
}
