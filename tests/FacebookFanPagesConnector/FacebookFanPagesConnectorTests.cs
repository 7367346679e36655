using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using Xunit;

[Collection(FakeApi.Collection)]
public class FacebookFanPagesConnectorTests
{
    /// <summary>
    /// The connector settings of a Facebook connector: the OAuth flow its settings file names ("Flow").
    /// </summary>
    internal sealed class FlowSettings : IConnectorSettings
    {
        private readonly string _flow;
        public FlowSettings(string flow) { _flow = flow; }
        /// <summary>
        /// Every key but "Flow" reads as null, so passing a null flow leaves the connector with no
        /// flow at all, which the refusal test relies on.
        /// </summary>
        public string Get(string connectorId, string key) => key == "Flow" ? _flow : null;
        public string GetClientId(string connectorId) => "fb-client";
        public string GetClientSecret(string connectorId) => null;
        public string GetRedirectUrl(string connectorId) => null;
    }

    /// <summary>
    /// ConnectorFactoryTests.RunTable with services whose connector settings name the flow.
    /// </summary>
    internal static DummyTableWriter RunTable(string connectorId, string flow, string loadUrlQuery)
        => ConnectorFactoryTests.RunTable(connectorId, loadUrlQuery, null, ConnectorCfgBuilder.BuildInstalledConnectorsCfg(new FlowSettings(flow)));

    /// <summary>
    /// The connector takes the access token master-encrypted from the load URL, and every call must
    /// carry it decrypted as "fb-token".
    /// </summary>
    internal static readonly string Token = "oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("fb-token"));

    [Fact]
    public void FeedFollowsPagingNextSkipsRepeatedPostsAndGivesEachPostItsPageId()
    {
        // The second page repeats p1_1 from the first, and the test expects it only once, so the
        // connector skips a post id it has already returned.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.StartsWith("https://graph.facebook.com/v4.0/next")
            ? "{\"data\":[{\"id\":\"p1_2\",\"message\":\"second\",\"likes\":{\"summary\":{\"total_count\":0}}},{\"id\":\"p1_1\",\"message\":\"first\",\"from\":{\"id\":\"u9\",\"name\":\"Ann\"},\"likes\":{\"summary\":{\"total_count\":7}}}]}"
            : "{\"data\":[{\"id\":\"p1_1\",\"message\":\"first\",\"from\":{\"id\":\"u9\",\"name\":\"Ann\"},\"likes\":{\"summary\":{\"total_count\":7}}}],\"paging\":{\"next\":\"https://graph.facebook.com/v4.0/next?after=x\"}}")))
        {
            var rows = RunTable("FacebookFanPagesConnector", "TokenInRedirect", "table=Feed&id=p1&" + Token).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "p1_1", "p1_2" }, rows.Select(r => r["id"].ToString()));
            Assert.All(rows, r => Assert.Equal("p1", r["pageId"]));
            Assert.Equal("Ann", rows[0]["from_name"]);
            Assert.Equal("7", rows[0]["total_likes"].ToString());
            // Only the first call goes to the page's feed; later ones follow paging.next exactly
            // as the answer gives it.
            Assert.StartsWith("https://graph.facebook.com/v4.0/p1/feed?", api.Calls.First().Url);
            Assert.All(api.Calls, c => Assert.Contains("access_token=fb-token", c.Url));
        }
    }

    [Fact]
    public void AnUnknownFlowOrAMissingTokenIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            // A null flow reaches the connector as an empty flow type, hence the '' in the
            // expected message.
            var flow = Assert.ThrowsAny<System.Exception>(() => RunTable("FacebookFanPagesConnector", null, "table=Feed&id=p1&" + Token));
            var token = Assert.Throws<APIConnectorException>(() => RunTable("FacebookFanPagesConnector", "CodeInRedirect", "table=Feed&id=p1"));

            Assert.Contains("Unknown OAuth flow type ''", flow.ToString());
            Assert.StartsWith("No access_token found for", token.Message);
            // Both refusals happen before any request is made.
            Assert.Empty(api.Calls);
        }
    }
}
