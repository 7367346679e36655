/*
 * Runs the Outlook 365 connector with a ConnectorCfg whose saved settings hold the encrypted
 * refresh token, while FakeApi serves the Microsoft token endpoint and Graph. Message builds one
 * Graph message with a sender and two recipients. The first test reads a mail folder over two
 * pages and stops at maxResults; the second checks that search plus filter and a missing token are
 * refused and that a Graph 404 reaches the caller.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class Outlook365ConnectorTests
{
    /// <summary>
    /// What the UI saved: the prompt, then the refresh token the OAuth flow gave.
    /// </summary>
    private static ConnectorCfg Saved(string refreshToken) =>
        SavedSettings.Cfg("prompt", "consent", "oauth2_encrypted_refresh_token", QwcHelpers.MasterEncrypt(refreshToken));

    /// <summary>
    /// subject and from are placed into the JSON unescaped, so callers pass values without quotes
    /// or backslashes.
    /// </summary>
    private static string Message(string id, string subject, string from) =>
        "{\"id\":\"" + id + "\",\"subject\":\"" + subject + "\",\"hasAttachments\":false,\"receivedDateTime\":\"2026-12-01T08:30:00Z\","
        + "\"from\":{\"emailAddress\":{\"name\":\"x\",\"address\":\"" + from + "\"}},"
        + "\"toRecipients\":[{\"emailAddress\":{\"address\":\"ann@contoso.com\"}},{\"emailAddress\":{\"address\":\"bob@contoso.com\"}}]}";

    [Fact]
    public void MailReadsTheFoldersMessagesPageByPageUpToMaxResults()
    {
        // Page one reports @odata.count 4 with a skiptoken nextLink; the URL holding "skiptoken"
        // gets the last two messages.
        using (var api = new FakeApi(call => call.Url.StartsWith("https://login.microsoftonline.com/")
                ? FakeApi.Reply("{\"access_token\":\"A1\",\"refresh_token\":\"R2\",\"expires_in\":3600}")
                : FakeApi.Reply(call.Url.Contains("skiptoken")
                    ? "{\"value\":[" + Message("M3", "Minutes", "eve@contoso.com") + "," + Message("M4", "Lunch", "eve@contoso.com") + "]}"
                    : "{\"@odata.count\":4,\"@odata.nextLink\":\"https://graph.microsoft.com/v1.0/me/mailFolders/Inbox/messages?$skiptoken=2\",\"value\":["
                      + Message("M1", "Invoice 12", "kim@fabrikam.com") + "," + Message("M2", "Re: Invoice 12", "lee@fabrikam.com") + "]}")))
        {
            var rows = ConnectorFactoryTests.RunTable("Outlook365Connector", "table=Mail&folderID=Inbox&maxResults=3&prompt=consent", cfg: Saved("R-outlook-mail"))
                .GetRowsThreadSafe(0);

            // maxResults=3 takes both messages of page one and the first of page two, so M4 is
            // dropped.
            Assert.Equal(new[] { "Invoice 12", "Re: Invoice 12", "Minutes" }, rows.Select(r => (string)r["subject"]));
            // from is reduced to the sender's address; the display name is not used.
            Assert.Equal("lee@fabrikam.com", rows[1]["from"]);
            // toRecipients is joined by commas with no spaces.
            Assert.Equal("ann@contoso.com,bob@contoso.com", rows[0]["toRecipients"]);
            var calls = api.Calls.ToList();
            Assert.Contains("refresh_token=R-outlook-mail", calls[0].Body);
            // The first Graph request asks for 100 items per page and for the count.
            Assert.Equal("https://graph.microsoft.com/v1.0/me/mailFolders/Inbox/messages?$top=100&$count=true", calls[1].Url);
            // Three calls means a single token refresh, then the two pages.
            Assert.Equal(3, calls.Count);
        }
    }

    [Fact]
    public void SearchAndFilterTogetherAndAMissingTokenAreRefusedAndGraphsErrorReachesTheCaller()
    {
        // Setting both query and filter is refused as an invalid parameter; the message names the
        // two fields by their labels.
        var both = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("Outlook365Connector",
            "table=Mail&query=invoice&filter=isRead%20eq%20false", cfg: Saved("R-outlook-x")));
        Assert.StartsWith("You can enter a value for at most one of the following: Search Query,Filter Query.", both.Message);
        // The saved settings here carry only prompt, so no refresh token is found.
        var missing = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("Outlook365Connector", "table=Contacts",
            cfg: SavedSettings.Cfg("prompt", "consent")));
        Assert.StartsWith("No refresh_token found for ", missing.Message);

        using (new FakeApi(call => call.Url.StartsWith("https://login.microsoftonline.com/")
                ? FakeApi.Reply("{\"access_token\":\"A1\",\"expires_in\":3600}")
                : FakeApi.Reply("{\"error\":{\"code\":\"ErrorItemNotFound\",\"message\":\"The specified object was not found in the store.\"}}", 404)))
        {
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("Outlook365Connector", "table=Mail&folderID=Nowhere", cfg: Saved("R-outlook-404")));
            // The token request succeeds and only the Graph call fails, so the message shows
            // Graph's 404.
            Assert.Contains("(404) Not Found", ex.Message);
        }
    }
}
