using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class BitlyConnectorV2Tests
{
    private static readonly string Token = "oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("bitly-token"));

    [Fact]
    public void BitlinksByGroupPagesThroughTheUsersDefaultGroup()
    {
        using (var api = new FakeApi(call =>
        {
            if (call.Url.EndsWith("/v4/user"))
                return FakeApi.Reply("{\"login\":\"ann\",\"default_group_guid\":\"Bg1\"}");
            if (call.Url.Contains("page=2"))
                return FakeApi.Reply("{\"links\":[{\"id\":\"bit.ly/a2\",\"long_url\":\"https://example.com/2\",\"tags\":[]}],\"pagination\":{\"next\":\"\",\"total\":2}}");
            return FakeApi.Reply("{\"links\":[{\"id\":\"bit.ly/a1\",\"long_url\":\"https://example.com/1\",\"title\":\"One\",\"tags\":[\"x\",\"y\"]}],\"pagination\":{\"next\":\"https://api-ssl.bitly.com/v4/groups/Bg1/bitlinks?size=50&page=2\",\"total\":2}}");
        }))
        {
            var rows = ConnectorFactoryTests.RunTable("BitlyConnectorV2", "table=BitlinksByGroup&" + Token).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "bit.ly/a1", "bit.ly/a2" }, rows.Select(r => r["id"].ToString()));
            Assert.Equal("x,y", rows[0]["tags"]);
            Assert.Equal("https://api-ssl.bitly.com/v4/groups/Bg1/bitlinks?size=50", api.Calls.ElementAt(1).Url);
            Assert.DoesNotContain(api.Calls, c => c.Url.Contains("bitly-token"));
        }
    }

    [Fact]
    public void AnApiErrorOrAMissingTokenGivesTheConnectorsMessage()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{\"message\":\"FORBIDDEN\",\"description\":\"You are not authorized to access this resource.\"}", 403)))
        {
            var missing = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("BitlyConnectorV2", "table=Clicks&bitlink=bit.ly%2Fa1"));
            var refused = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("BitlyConnectorV2", "table=Clicks&bitlink=https%3A%2F%2Fbit.ly%2Fa1&" + Token));

            Assert.Equal("No access_token found for Garvovex Bitly Connector V2", missing.Message);
            Assert.StartsWith("403 - FORBIDDEN You are not authorized", refused.Message);
            Assert.Equal("https://api-ssl.bitly.com/v4/bitlinks/bit.ly/a1/clicks?unit=day&units=-1", api.Calls.Single().Url);
        }
    }
}
