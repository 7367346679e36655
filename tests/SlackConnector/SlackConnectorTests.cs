/*
 * Runs the Slack v1 Messages table directly through a ConnectorFactory whose filter allows every
 * id, since the standalone filter refuses this connector. The request is built by hand as a
 * RequestPackage with a DummyTableWriter, and FakeApi answers channels.history. The test checks
 * paging back from the last timestamp, that pinned items are left out, and that the decrypted
 * token goes in each URL.
 */
using System.Collections.Generic;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using Xunit;

/// <summary>
/// Slack v1 is catalogued but StandaloneFilter leaves it out, so its table runs through a factory whose filter
/// lets every catalogued id load.
/// </summary>
[Collection(FakeApi.Collection)]
public class SlackConnectorTests
{
    /// <summary>
    /// A filter that admits every connector id, so the factory can create SlackConnector.
    /// </summary>
    private sealed class AllowAll : IConnectorFilter
    {
        public bool Allow(string connectorId) => true;
    }

    [Fact]
    public void MessagesPagesBackFromTheLastTimestampAndLeavesOutPinnedItems()
    {
        // With an empty list the standalone filter refuses SlackConnector, and the factory throws
        // instead of creating it.
        Assert.Throws<DalnebexException>(() => new ConnectorFactory(new StandaloneFilter(new List<string>())).CreateConnectorWrapper("SlackConnector", ConnectorCfgBuilder.StandaloneTestServices));

        // The first call has no latest= and gets has_more true with one message and one pinned
        // item; the call with latest= gets the last message and has_more false.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("latest=")
            ? "{\"ok\":true,\"has_more\":false,\"messages\":[{\"type\":\"message\",\"user\":\"U1\",\"text\":\"first\",\"ts\":\"1500000000.000100\"}]}"
            : "{\"ok\":true,\"has_more\":true,\"messages\":[{\"type\":\"message\",\"user\":\"U2\",\"text\":\"second\",\"ts\":\"1500000100.000200\"},{\"type\":\"message\",\"subtype\":\"pinned_item\",\"ts\":\"1500000050.000300\"}]}")))
        {
            var wrapper = new ConnectorFactory(new AllowAll()).CreateConnectorWrapper("SlackConnector", ConnectorCfgBuilder.StandaloneTestServices);
            var query = Web.ParseQueryString("table=Messages&channelId=C1&oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("xoxp-1")), true);
            var writer = new DummyTableWriter();
            // The table is requested directly on the connector, with the parsed query set on the
            // package.
            wrapper.Connector.OnRequestTable(new RequestPackage("Messages", eEnvironment.DataRequest, false, writer, new DummyProgress(), null) { QueryParams = query });

            var rows = writer.GetRowsThreadSafe(0);
            // The pinned item produces no row, so only U2 and U1 remain, in page order.
            Assert.Equal(new[] { "U2", "U1" }, rows.Select(r => r["User_Id"].ToString()));
            Assert.Equal(2, api.Calls.Count);
            // latest is the ts of the last message on page one, the pinned item, even though that
            // item is not written.
            Assert.Contains("channels.history?channel=C1&count=1000&latest=1500000050.000300", api.Calls.Last().Url);
            Assert.All(api.Calls, c => Assert.Contains("token=xoxp-1", c.Url));
        }
    }
}
