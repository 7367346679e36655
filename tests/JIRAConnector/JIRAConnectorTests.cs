/*
 * Runs the JIRA connector through ConnectorFactoryTests.RunTable with a load URL built by Query. A
 * FakeApi answers every HTTP call with a canned Jira REST body and records the calls. Each test
 * reads the rows the returned writer holds for table 0, or the exception thrown. It then checks
 * the rows together with the recorded request URLs, so paging, parameter checks and login failures
 * are seen from outside the connector.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

/// <summary>
/// The JIRA connector run by load URL against Jira REST answers that FakeApi serves.
/// </summary>
public class JIRAConnectorTests
{
    /// <summary>
    /// The base URL is URL-encoded and the token is master-encrypted before encoding, as
    /// passwordEncrypted expects; the username is written already encoded, %40 standing for @.
    /// </summary>
    private static string Query(string table, string baseUrl = "https://tn.atlassian.net")
        => "table=" + table + "&baseUrl=" + Web.UrlEncode(baseUrl) + "&username=ola%40example.com&passwordEncrypted="
           + Web.UrlEncode(QwcHelpers.MasterEncrypt("api-token"));

    [Fact]
    public void IssuesOfAProjectArePagedByStartAtUntilTheTotal()
    {
        // The reply is chosen by URL: a request with startAt=2 gets the last of three issues, any
        // other gets the first two and total 3, so reaching the total takes a second request.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("startAt=2")
                   ? "{\"startAt\":2,\"maxResults\":2,\"total\":3,\"issues\":[{\"id\":\"12\",\"key\":\"TN-3\",\"fields\":{\"summary\":\"Third\"}}]}"
                   : "{\"startAt\":0,\"maxResults\":2,\"total\":3,\"issues\":[{\"id\":\"10\",\"key\":\"TN-1\",\"fields\":{\"summary\":\"First\"}},{\"id\":\"11\",\"key\":\"TN-2\",\"fields\":{\"summary\":\"Second\"}}]}")))
        {
            var writer = ConnectorFactoryTests.RunTable("JIRAConnector", Query("Issues") + "&projectIdOrKey=TN");

            var rows = writer.GetRowsThreadSafe(0);
            Assert.Equal(new[] { "TN-1", "TN-2", "TN-3" }, rows.Select(r => r["key"].ToString()));
            Assert.Equal("Third", rows[2]["fields/summary"].ToString());
            // The first request has no startAt; the second starts at 2, which is 0 plus the two
            // issues received, and no third follows because 2 + 1 reaches the total of 3.
            Assert.Equal(new[] { "https://tn.atlassian.net/rest/api/2/search?jql=project%3DTN",
                                 "https://tn.atlassian.net/rest/api/2/search?jql=project%3DTN&startAt=2" },
                api.Calls.Select(c => c.Url));
        }
    }

    [Fact]
    public void ABaseUrlThatIsNotHttpAndAMissingProjectAreRefusedBeforeAnyRequest()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            var badUrl = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("JIRAConnector", Query("Projects", "ftp://tn.atlassian.net")));
            var noProject = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("JIRAConnector", Query("Issues")));

            Assert.Equal("baseUrl", badUrl.ParameterKey);
            Assert.Equal("projectIdOrKey", noProject.ParameterKey);
            // No call was recorded, so both refusals happen before any HTTP request.
            Assert.Empty(api.Calls);
        }
    }

    [Fact]
    public void AFailedLoginShowsInCanAuthenticate()
    {
        using (new FakeApi(call => FakeApi.Reply("{\"errorMessages\":[\"Unauthorized\"]}", 401)))
        {
            var row = ConnectorFactoryTests.RunTable("JIRAConnector", Query("CanAuthenticate")).GetRowsThreadSafe(0).Single();

            Assert.Equal("false", row["authenticated"]);
            // A 401 gives a row with authenticated false rather than an exception, and the status
            // code shows in error_message.
            Assert.Contains("(401)", row["error_message"].ToString());
        }
    }
}
