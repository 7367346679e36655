/*
 * Runs the Slack v2 connector against FakeApi with the access token passed as a master-encrypted
 * load-URL parameter. The first test follows response_metadata.next_cursor over three pages of
 * users and checks the token in every URL. The second shows that an answer with ok false throws
 * for a data table and gives a false row for CanAuthenticate.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class SlackConnectorV2Tests
{
    private static readonly string Token = "oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("xoxp-1"));

    [Fact]
    public void AllUsersFollowsTheCursorAndSendsTheTokenAsAQueryParameter()
    {
        // Pages are chosen by cursor: c2 and c3 lead onward, and the c3 page's empty next_cursor
        // ends the paging.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("cursor=c3")
            ? "{\"ok\":true,\"members\":[{\"id\":\"U3\",\"team_id\":\"T1\",\"is_admin\":false,\"updated\":0}],\"response_metadata\":{\"next_cursor\":\"\"}}"
            : call.Url.Contains("cursor=c2")
            ? "{\"ok\":true,\"members\":[{\"id\":\"U2\",\"team_id\":\"T1\",\"is_admin\":false,\"updated\":1600000000}],\"response_metadata\":{\"next_cursor\":\"c3\"}}"
            : "{\"ok\":true,\"members\":[{\"id\":\"U1\",\"team_id\":\"T1\",\"is_admin\":true,\"updated\":0}],\"response_metadata\":{\"next_cursor\":\"c2\"}}")))
        {
            var rows = ConnectorFactoryTests.RunTable("SlackConnectorV2", "table=AllUsers&" + Token).GetRowsThreadSafe(0);

            // Each member's id is written to the user column.
            Assert.Equal(new[] { "U1", "U2", "U3" }, rows.Select(r => r["user"].ToString()));
            // updated arrives as Unix seconds; 1600000000 is read back as a DateTime.
            Assert.Equal(new System.DateTime(2020, 9, 13, 12, 26, 40), rows[1]["updated"]);
            Assert.Equal(3, api.Calls.Count);
            // The last URL equals the first with cursor=c3 inserted right after limit=1000, so the
            // cursor joins the same query.
            Assert.Equal(api.Calls.First().Url.Replace("limit=1000", "limit=1000&cursor=c3"), api.Calls.Last().Url);
            Assert.All(api.Calls, c => Assert.Contains("token=xoxp-1", c.Url));
        }
    }

    [Fact]
    public void AnAnswerThatIsNotOkGivesSlacksError()
    {
        using (new FakeApi(call => FakeApi.Reply("{\"ok\":false,\"error\":\"not_authed\"}")))
        {
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("SlackConnectorV2", "table=Channels"));
            var row = ConnectorFactoryTests.RunTable("SlackConnectorV2", "table=CanAuthenticate").GetRowsThreadSafe(0).Single();

            Assert.Equal("Error: not_authed", ex.Message);
            // Without a token Slack's not_authed becomes a false CanAuthenticate row rather than
            // an exception.
            Assert.Equal("false", row["authenticated"]);
            Assert.Equal("Could not authenticate (not_authed)", row["error_message"]);
        }
    }
}
