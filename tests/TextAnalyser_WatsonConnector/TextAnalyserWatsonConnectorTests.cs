/*
 * Runs the Watson natural language connector by building it directly rather than through RunTable,
 * so that its instance URL can come from a settings stub. Run builds the installed-connectors
 * config from Settings, parses the load URL with the encrypted apiKey appended, and hands a
 * RequestPackage to OnRequestTable, collecting rows in a DummyTableWriter. The tests check the
 * analyze call with the document score it yields, and the refusal when neither URL nor Text has a
 * value.
 */
using System.Collections.Generic;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Tables_and_Data;
using Xunit;

public class TextAnalyserWatsonConnectorTests
{
    private const string InstanceUrl = "https://api.eu-de.natural-language-understanding.watson.cloud.ibm.com/instances/abc-123";

    /// <summary>The settings file's entries of the connector: its instance URL.</summary>
    private class Settings : IConnectorSettings
    {
        /// <summary>
        /// Only this connector's InstanceUrl key has a value; every other lookup, and the client
        /// id, secret and redirect URL, is null.
        /// </summary>
        public string Get(string connectorId, string key) => connectorId == "TextAnalyser_WatsonConnector" && key == "InstanceUrl" ? InstanceUrl : null;
        public string GetClientId(string connectorId) => null;
        public string GetClientSecret(string connectorId) => null;
        public string GetRedirectUrl(string connectorId) => null;
    }

    private static DummyTableWriter Run(string loadUrlQuery)
    {
        var wrapper = new ConnectorFactory(new StandaloneFilter(new List<string>()))
            .CreateConnectorWrapper("TextAnalyser_WatsonConnector", ConnectorCfgBuilder.BuildInstalledConnectorsCfg(new Settings()));
        // The encrypted apiKey is appended to every query, so the tests pass only the table and
        // the text.
        var query = Web.ParseQueryString(loadUrlQuery + "&apiKey=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("key1")), true);
        var writer = new DummyTableWriter();
        // The table name is taken from the query's table parameter, and the whole parsed query is
        // attached as QueryParams.
        wrapper.Connector.OnRequestTable(new RequestPackage(query["table"], eEnvironment.DataRequest, false, writer, new DummyProgress(), null) { QueryParams = query });
        return writer;
    }

    [Fact]
    public void SentimentPostsTheTextToTheInstanceAndReadsTheDocumentScore()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{\"usage\":{\"text_units\":1},\"sentiment\":{\"document\":{\"score\":-0.62,\"label\":\"negative\"}},\"language\":\"en\"}")))
        {
            var row = Run("table=Sentiment&Text=" + Web.UrlEncode("The service was slow")).GetRowsThreadSafe(0).Single();

            Assert.Equal("negative", row["Label"].ToString());
            Assert.Equal(-0.62m, System.Convert.ToDecimal(row["Score"]));
            var call = api.Calls.Single();
            // The call goes to the configured instance URL plus the analyze path, and the body
            // asks for the sentiment feature along with the text.
            Assert.Equal(InstanceUrl + "/v1/analyze?version=2019-07-12", call.Url);
            Assert.Contains("\"text\":\"The service was slow\"", call.Body);
            Assert.Contains("\"sentiment\"", call.Body);
        }
    }

    [Fact]
    public void AnEmptyTextWithNoUrlIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            // Text is empty and URL is absent, so neither holds a value and the run is refused
            // before any request.
            var ex = Assert.Throws<APIConnectorInvalidParameterException>(() => Run("table=Sentiment&Text="));

            Assert.StartsWith("You should enter a value for exactly one of the following: URL,Text.", ex.Message);
            Assert.Empty(api.Calls);
        }
    }
}
