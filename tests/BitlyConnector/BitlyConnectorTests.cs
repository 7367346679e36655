using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using Xunit;

/// <summary>
/// The v1 connector has no catalogue line, so it is created and initialised here the way the factory does it.
/// </summary>
[Collection(FakeApi.Collection)]
public class BitlyConnectorTests
{
    [Fact]
    public void LinkHistoryPagesByOffsetUntilResultCountIsReachedOrAPageIsEmpty()
    {
        var connector = new BitlyConnector.BitlyConnector();
        connector.Initialise(new APIConnectorServices(connector as IRequireACache, ConnectorCfgBuilder.StandaloneTestServices));
        var query = Web.ParseQueryString("table=LinkHistory&pageSize=2&oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("v3-token")), true);
        var writer = new DummyTableWriter();

        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("offset=2")
            ? "{\"status_code\":200,\"status_txt\":\"OK\",\"data\":{\"result_count\":3,\"link_history\":[{\"title\":\"Three\",\"link\":\"http://bit.ly/3\",\"created_at\":1500000000}]}}"
            : "{\"status_code\":200,\"status_txt\":\"OK\",\"data\":{\"result_count\":3,\"link_history\":[{\"title\":\"One\",\"link\":\"http://bit.ly/1\"},{\"title\":\"Two\",\"link\":\"http://bit.ly/2\"}]}}")))
        {
            connector.OnRequestTable(new RequestPackage("LinkHistory", eEnvironment.DataRequest, false, writer, new DummyProgress(), null) { QueryParams = query });

            Assert.Equal(new[] { "One", "Two", "Three" }, writer.GetRowsThreadSafe(0).Select(r => r["title"].ToString()));
            Assert.Equal(new[] { "https://api-ssl.bitly.com/v3/user/link_history?limit=2&access_token=v3-token", "https://api-ssl.bitly.com/v3/user/link_history?offset=2&limit=2&access_token=v3-token" },
                api.Calls.Select(c => c.Url));
        }

        // An empty page ends the paging though result_count is not reached; a fourth request is refused.
        var shortWriter = new DummyTableWriter();
        int requests = 0;
        using (var api = new FakeApi(call => FakeApi.Reply(++requests > 3 ? "{\"status_code\":500,\"status_txt\":\"TOO_MANY_REQUESTS\"}"
            : call.Url.Contains("offset=2")
                ? "{\"status_code\":200,\"status_txt\":\"OK\",\"data\":{\"result_count\":5,\"link_history\":[]}}"
                : "{\"status_code\":200,\"status_txt\":\"OK\",\"data\":{\"result_count\":5,\"link_history\":[{\"title\":\"One\",\"link\":\"http://bit.ly/1\"},{\"title\":\"Two\",\"link\":\"http://bit.ly/2\"}]}}")))
        {
            connector.OnRequestTable(new RequestPackage("LinkHistory", eEnvironment.DataRequest, false, shortWriter, new DummyProgress(), null) { QueryParams = query });

            Assert.Equal(new[] { "One", "Two" }, shortWriter.GetRowsThreadSafe(0).Select(r => r["title"].ToString()));
            Assert.Equal(2, api.Calls.Count);
        }
    }
}
