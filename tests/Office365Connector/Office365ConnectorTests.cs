/*
 * Runs the Office 365 SharePoint connector's tables with a ConnectorCfg whose saved settings hold
 * the master-encrypted refresh token, while FakeApi answers the Microsoft token request and the
 * SharePoint REST calls. Token echoes the refresh token it receives into the access token, so the
 * first recorded call shows which stored token was used. The tests check the list URL built under
 * subSite's _api with $top from maxResults, and how a non-web or local base URL, a missing token
 * and a refused refresh are reported.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class Office365ConnectorTests
{
    private const string Site = "https://contoso.sharepoint.com";

    /// <summary>
    /// more is appended as it is, so callers pass it already starting with '&amp;' and URL-encoded.
    /// </summary>
    private static string Query(string table, string more = "") => "table=" + table + "&baseUrl=" + Web.UrlEncode(Site) + "&prompt=consent" + more;

    /// <summary>
    /// What the UI saved: the connection parameters, then the refresh token the OAuth flow gave.
    /// </summary>
    private static ConnectorCfg Saved(string refreshToken) => refreshToken == null
        ? SavedSettings.Cfg("baseUrl", Site, "prompt", "consent")
        : SavedSettings.Cfg("baseUrl", Site, "prompt", "consent", "oauth2_encrypted_refresh_token", QwcHelpers.MasterEncrypt(refreshToken));

    /// <summary>
    /// The request body is parsed as a form, and the access token becomes "A-" plus the refresh
    /// token that was sent; every refresh returns R-next as the next refresh token.
    /// </summary>
    private static LocalHttpServer.Reply Token(FakeApi.Call call) =>
        FakeApi.Reply("{\"access_token\":\"A-" + Web.ParseQueryString(call.Body, true)["refresh_token"] + "\",\"refresh_token\":\"R-next\",\"expires_in\":3600}");

    [Fact]
    public void ListItemsFromIdRefreshesTheStoredTokenAndWritesTheListsItems()
    {
        // Only the first entry has an AttachmentFiles link, typed as a feed; the second has none,
        // so that column is filled only on the first row.
        const string feed = "<feed xml:base=\"https://contoso.sharepoint.com/sites/sales/_api/\" xmlns=\"http://www.w3.org/2005/Atom\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\">"
            + "<entry><link rel=\"http://schemas.microsoft.com/ado/2007/08/dataservices/related/AttachmentFiles\" type=\"application/atom+xml;type=feed\" title=\"AttachmentFiles\" href=\"Web/Lists(guid'9aee')/Items(1)/AttachmentFiles\" />"
            + "<content type=\"application/xml\"><m:properties><d:Id m:type=\"Edm.Int32\">1</d:Id><d:Title>Oslo office</d:Title></m:properties></content></entry>"
            + "<entry><content type=\"application/xml\"><m:properties><d:Id m:type=\"Edm.Int32\">2</d:Id><d:Title>Bergen office</d:Title></m:properties></content></entry></feed>";
        // Token requests are told apart by the login host prefix; every other call gets the Atom
        // feed.
        using (var api = new FakeApi(call => call.Url.StartsWith("https://login.microsoftonline.com/") ? Token(call) : FakeApi.Reply(feed, contentType: "application/atom+xml")))
        {
            var rows = ConnectorFactoryTests.RunTable("Office365Connector", Query("ListItemsFromID", "&subSite=sites%2Fsales&listId=9aee&maxResults=5"), cfg: Saved("R-items"))
                .GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Oslo office", "Bergen office" }, rows.Select(r => (string)r["Title"]));
            Assert.Equal("Web/Lists(guid'9aee')/Items(1)/AttachmentFiles", rows[0]["AttachmentFiles_Feed"]);
            var refresh = Web.ParseQueryString(api.Calls.First().Body, true);
            // The refresh sends grant_type refresh_token, the decrypted stored token and the base
            // URL as the resource.
            Assert.Equal(new[] { "refresh_token", "R-items", Site }, new[] { refresh["grant_type"], refresh["refresh_token"], refresh["resource"] });
            // subSite decodes to "sites/sales", listId is wrapped in quotes inside lists(...), and
            // maxResults=5 becomes $top=5.
            Assert.Equal(Site + "/sites/sales/_api/web/lists('9aee')/items?$top=5", api.Calls.Last().Url);
            // dataFeed already has a query string, so $top=2 is joined with '&' rather than '?',
            // as the next assertion shows.
            ConnectorFactoryTests.RunTable("Office365Connector", Query("GetDataFeed", "&subSite=sites%2Fsales&dataFeed=" + Web.UrlEncode("web/lists('9aee')/items?$select=Title") + "&maxResults=2"), cfg: Saved("R-items"));
            Assert.Equal(Site + "/sites/sales/_api/web/lists('9aee')/items?$select=Title&$top=2", api.Calls.Last().Url);
        }
    }

    [Fact]
    public void RefusesABaseUrlThatIsNotWebOrIsLocalAndAMissingTokenAndShowsARefusedRefresh()
    {
        // Replace swaps the encoded base URL inside the query: an ftp scheme here and a localhost
        // host next are both refused as invalid parameters.
        Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("Office365Connector",
            Query("Lists").Replace(Web.UrlEncode(Site), "ftp%3A%2F%2Fcontoso"), cfg: Saved("R-x")));
        Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("Office365Connector",
            Query("Lists").Replace(Web.UrlEncode(Site), "https%3A%2F%2Flocalhost"), cfg: Saved("R-x")));
        // Saved(null) leaves the token key out of the settings entirely.
        var missing = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("Office365Connector", Query("Lists"), cfg: Saved(null)));
        Assert.Equal("No refresh_token found for Garvovex Office 365 Sharepoint Connector", missing.Message);

        using (new FakeApi(call => FakeApi.Reply("{\"error\":\"invalid_grant\"}", 400)))
        {
            var row = ConnectorFactoryTests.RunTable("Office365Connector", Query("CanAuthenticate"), cfg: Saved("R-revoked")).GetRowsThreadSafe(0).Single();
            Assert.Equal("false", row["authenticated"]);
            // A refused refresh gives a row whose error_message is the token endpoint's body word
            // for word.
            Assert.Equal("{\"error\":\"invalid_grant\"}", row["error_message"]);
        }
    }
}
