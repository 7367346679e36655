/*
 * Lists OneDrive items through Graph, with Answer serving the Microsoft token endpoint and handing
 * every other call to a per-test callback. The first test follows a folder's children over two
 * pages after one token refresh. The second shows that without a refresh token data tables throw
 * while CanAuthenticate returns a false row, neither making a call, and the third that a Graph 404
 * reaches the caller.
 */
using System;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

/// <summary>
/// OneDrive V2 by load URL, with the refresh token where the program stores it after the OAuth flow; the
/// Microsoft token endpoint and Graph are answered by FakeApi.
/// </summary>
[Collection(FakeApi.Collection)]
public class OneDriveConnectorV2Tests
{
    // Access tokens are cached by refresh token for the process, so each test has its own refresh token.
    private static LocalHttpServer.Reply Answer(FakeApi.Call call, Func<FakeApi.Call, string> graph)
        => call.Url.StartsWith("https://login.microsoftonline.com/common/oauth2/v2.0/token")
            ? FakeApi.Reply("{\"access_token\":\"A1\",\"refresh_token\":\"R2\",\"expires_in\":3600}")
            : FakeApi.Reply(graph(call));

    [Fact]
    public void ItemsListsAFolderOverTwoPagesWithTheRefreshedToken()
    {
        // The first page carries @odata.nextLink; the URL holding "page2" gets the last page,
        // which has none, ending the paging.
        using (var api = new FakeApi(call => Answer(call, c => c.Url.Contains("page2")
            ? "{\"value\":[{\"id\":\"F3\",\"name\":\"c.txt\",\"size\":3,\"file\":{\"mimeType\":\"text/plain\"}}]}"
            : "{\"@odata.nextLink\":\"https://graph.microsoft.com/v1.0/me/drive/items/F0/children?page2\",\"value\":["
              + "{\"id\":\"F1\",\"name\":\"a.csv\",\"size\":10,\"file\":{\"mimeType\":\"text/csv\"}},"
              + "{\"id\":\"F2\",\"name\":\"Sub\",\"folder\":{\"childCount\":4}}]}")))
        {
            // RefreshToken supplies the load-URL part that carries the refresh token.
            var rows = ConnectorFactoryTests.RunTable("OneDriveConnectorV2", "table=Items&folderId=F0&" + ConnectorFactoryTests.RefreshToken("R-onedrive-items")).GetRowsThreadSafe(0);

            // Rows keep the order of both pages: two from page one, then one from page two.
            Assert.Equal(new[] { "a.csv", "Sub", "c.txt" }, rows.Select(r => r["name"].ToString()));
            Assert.Equal("10", rows[0]["size"].ToString());
            // The nested folder.childCount is flattened to folder_childCount.
            Assert.Equal("4", rows[1]["folder_childCount"].ToString());
            var calls = api.Calls.ToList();
            // calls[0] is the token refresh, sent as a form body with the refresh grant.
            Assert.Contains("grant_type=refresh_token", calls[0].Body);
            Assert.Contains("refresh_token=R-onedrive-items", calls[0].Body);
            // The first Graph call asks for up to 999 children; the second page's call uses the
            // nextLink as given.
            Assert.StartsWith("https://graph.microsoft.com/v1.0/me/drive/items/F0/children?$top=999", calls[1].Url);
            Assert.EndsWith("?page2", calls[2].Url);
        }
    }

    [Fact]
    public void WithoutATokenTablesAreRefusedAndCanAuthenticateSaysFalse()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("OneDriveConnectorV2", "table=Drives"));
            Assert.Contains("No refresh_token found", ex.Message);
            // Without a token CanAuthenticate returns a false row instead of throwing, and
            // Assert.Empty shows neither run made a request.
            var row = ConnectorFactoryTests.RunTable("OneDriveConnectorV2", "table=CanAuthenticate").GetRowsThreadSafe(0).Single();
            Assert.Equal("false", row["authenticated"]);
            Assert.Empty(api.Calls);
        }
    }

    [Fact]
    public void AMissingFolderGivesGraphsError()
    {
        using (new FakeApi(call => call.Url.Contains("/token")
            ? FakeApi.Reply("{\"access_token\":\"A1\",\"expires_in\":3600}")
            : FakeApi.Reply("{\"error\":{\"code\":\"itemNotFound\",\"message\":\"Item does not exist\"}}", 404)))
        {
            // ThrowsAny accepts any exception type, and ToString includes inner exceptions, so the
            // 404 may appear in one of them.
            var ex = Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("OneDriveConnectorV2", "table=Items&folderPath=/Nope&" + ConnectorFactoryTests.RefreshToken("R-onedrive-missing")));
            Assert.Contains("404", ex.ToString());
        }
    }
}
