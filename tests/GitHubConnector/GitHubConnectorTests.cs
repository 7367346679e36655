/*
 * Checks the GitHub connector against FakeApi: paging by the Link header with the decrypted token
 * on every request, and what happens without a usable token.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class GitHubConnectorTests
{
    /// <summary>
    /// The token is passed master-encrypted, as a load URL carries it; the request asserts expect
    /// the plain "gh-token" on the wire.
    /// </summary>
    private static readonly string Token = "oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("gh-token"));

    [Fact]
    public void UserRepositoriesFollowsTheNextLinkAndSendsTheToken()
    {
        using (var api = new FakeApi(call =>
        {
            if (call.Url.Contains("page=2"))
                return FakeApi.Reply("[{\"full_name\":\"ann/two\",\"owner\":{\"login\":\"ann\"},\"private\":true,\"forks_count\":0}]");
            var first = FakeApi.Reply("[{\"full_name\":\"ann/one\",\"owner\":{\"login\":\"ann\"},\"private\":false,\"forks_count\":3,\"permissions\":{\"admin\":true}}]");
            // Only the first reply carries a rel="next" link; the page-2 reply has none, so paging
            // stops after exactly two calls.
            first.Headers["Link"] = "<https://api.github.com/user/repos?per_page=100&page=2>; rel=\"next\", <https://api.github.com/user/repos?per_page=100&page=2>; rel=\"last\"";
            return first;
        }))
        {
            var rows = ConnectorFactoryTests.RunTable("GitHubConnector", "table=UserRepositories&" + Token).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "ann/one", "ann/two" }, rows.Select(r => r["Full_Name"].ToString()));
            // Forks_Count comes from the first repository, whose forks_count is 3.
            Assert.Equal("3", rows[0]["Forks_Count"].ToString());
            Assert.Equal(2, api.Calls.Count);
            Assert.All(api.Calls, c => Assert.Contains("access_token=gh-token", c.Url));
        }
    }

    [Fact]
    public void WithoutATokenTablesAreRefusedAndCanAuthenticateSaysWhy()
    {
        // Every request is answered with 401.
        using (var api = new FakeApi(call => FakeApi.Reply("{\"message\":\"Bad credentials\"}", 401)))
        {
            // A data table without a token throws, while CanAuthenticate below reports the missing
            // token as a row instead.
            Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("GitHubConnector", "table=UserRepositories"));
            var missing = ConnectorFactoryTests.RunTable("GitHubConnector", "table=CanAuthenticate").GetRowsThreadSafe(0).Single();
            var refused = ConnectorFactoryTests.RunTable("GitHubConnector", "table=CanAuthenticate&" + Token).GetRowsThreadSafe(0).Single();

            Assert.Equal("false", missing["authenticated"]);
            Assert.Equal("No access token found.", missing["error_message"]);
            Assert.Equal("false", refused["authenticated"]);
            // With a token the call is made, and its 401 status appears in the message.
            Assert.Contains("401", refused["error_message"].ToString());
        }
    }
}
