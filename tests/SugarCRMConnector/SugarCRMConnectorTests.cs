/*
 * Drives the SugarCRM connector through ConnectorFactoryTests.RunTable with a load-URL query
 * string, while a FakeApi handler answers each HTTP call by its URL and records the calls for the
 * assertions. Query builds the parameters every test needs, with the password master-encrypted and
 * URL-encoded the way a saved load URL carries it. Token fakes the token endpoint's answer. The
 * tests check the password grant with offset paging, a single token renewal after a 401, and the
 * refusal of a non-HTTP base URL and of a failed sign-in.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using Xunit;

/// <summary>
/// The SugarCRM connector run by load URL against REST v11 answers that FakeApi serves.
/// </summary>
public class SugarCRMConnectorTests
{
    /// <summary>
    /// userName is appended without encoding, so callers pass plain names; only baseUrl and the
    /// encrypted password go through UrlEncode.
    /// </summary>
    private static string Query(string table, string user, string baseUrl = "https://crm.example.com/sugar")
        => "table=" + table + "&baseUrl=" + Web.UrlEncode(baseUrl) + "&userName=" + user + "&passwordEncrypted="
           + Web.UrlEncode(QwcHelpers.MasterEncrypt("secret"));

    /// <summary>
    /// Builds a token answer carrying the given access token and a lifetime of 3600 seconds.
    /// </summary>
    private static LocalHttpServer.Reply Token(string token) => FakeApi.Reply("{\"access_token\":\"" + token + "\",\"expires_in\":3600}");

    [Fact]
    public void AccountsSignInWithThePasswordGrantAndPageByNextOffset()
    {
        // The token call is told apart by its URL suffix; a listing URL containing offset=2 gets
        // the last page, ending with next_offset -1, and every other listing gets two records and
        // next_offset 2.
        using (var api = new FakeApi(call => call.Url.EndsWith("/oauth2/token") ? Token("t1")
                   : FakeApi.Reply(call.Url.Contains("offset=2")
                       ? "{\"next_offset\":-1,\"records\":[{\"id\":\"c\",\"name\":\"Hurtigruten\"}]}"
                       : "{\"next_offset\":2,\"records\":[{\"id\":\"a\",\"name\":\"Equinor\"},{\"id\":\"b\",\"name\":\"Telenor\"}]}")))
        {
            var rows = ConnectorFactoryTests.RunTable("SugarCRMConnector", Query("Accounts", "paging")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Equinor", "Telenor", "Hurtigruten" }, rows.Select(r => r["name"].ToString()));
            var calls = api.Calls.ToList();
            Assert.Equal(eHTTPMethod.POST, calls[0].Method);
            Assert.Equal("https://crm.example.com/sugar/rest/v11/oauth2/token", calls[0].Url);
            // The body must hold the connector's own JSON spacing, a space on each side of the
            // colon, with the password decrypted back to plain text.
            Assert.Contains("\"grant_type\" : \"password\",\"username\" : \"paging\",\"password\" : \"secret\"", calls[0].Body);
            // Paging starts at offset 0 and then uses each answer's next_offset, 0 then 2, with a
            // page size of 100; the -1 on the second page stops it, so three calls are made in
            // all.
            Assert.Equal(new[] { "https://crm.example.com/sugar/rest/v11/Accounts?offset=0&max_num=100",
                                 "https://crm.example.com/sugar/rest/v11/Accounts?offset=2&max_num=100" },
                calls.Skip(1).Select(c => c.Url));
        }
    }

    [Fact]
    public void ARefusedTokenIsRenewedOnceAndTheRequestRetried()
    {
        // listed counts listing calls only: the first gets a 401 invalid_grant, and any later one
        // gets a single record.
        var listed = 0;
        using (var api = new FakeApi(call => call.Url.EndsWith("/oauth2/token") ? Token("t")
                   : ++listed == 1 ? FakeApi.Reply("{\"error\":\"invalid_grant\"}", 401)
                   : FakeApi.Reply("{\"next_offset\":-1,\"records\":[{\"id\":\"a\",\"name\":\"Equinor\"}]}")))
        {
            var rows = ConnectorFactoryTests.RunTable("SugarCRMConnector", Query("Contacts", "retry")).GetRowsThreadSafe(0);

            Assert.Equal("Equinor", rows.Single()["name"].ToString());
            // Two token calls are expected: the first sign-in and one renewal after the 401.
            Assert.Equal(2, api.Calls.Count(c => c.Url.EndsWith("/oauth2/token")));
        }
    }

    [Fact]
    public void ABaseUrlThatIsNotHttpIsRefusedAndAFailedSignInShowsInCanAuthenticate()
    {
        // Every call returns a 401, so the ftp base URL has to be refused before any request; the
        // one recorded call is the CanAuthenticate sign-in.
        using (var api = new FakeApi(call => FakeApi.Reply("{\"error\":\"need_login\"}", 401)))
        {
            var badUrl = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("SugarCRMConnector", Query("Accounts", "bad", "ftp://crm.example.com")));
            // CanAuthenticate reports the failed sign-in as a Status row carrying the API's error
            // text instead of throwing.
            var status = ConnectorFactoryTests.RunTable("SugarCRMConnector", Query("CanAuthenticate", "denied")).GetRowsThreadSafe(0).Single()["Status"].ToString();

            Assert.Equal("baseUrl", badUrl.ParameterKey);
            Assert.Contains("need_login", status);
            Assert.Single(api.Calls);
        }
    }
}
