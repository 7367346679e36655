/*
 * Checks the Google Drive connector with FakeApi: Answer replies to the token endpoint with an
 * access token and hands every other call to the reply each case supplies. The cases cover
 * ListFiles paging with its query, reading a file's raw content, a Drive error and a missing file
 * id.
 */
using System;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using Xunit;

/// <summary>
/// Google Drive by load URL, with the refresh token where the program stores it after the OAuth flow; Google's
/// token endpoint and the Drive API are answered by FakeApi.
/// </summary>
[Collection(FakeApi.Collection)]
public class GoogleDriveConnectorTests
{
    private static LocalHttpServer.Reply Answer(FakeApi.Call call, Func<FakeApi.Call, LocalHttpServer.Reply> drive)
        => call.Url == "https://www.googleapis.com/oauth2/v4/token"
            ? FakeApi.Reply("{\"access_token\":\"A1\",\"expires_in\":3600}")
            : drive(call);

    [Fact]
    public void ListFilesFollowsTheNextPageTokenWithTheQuery()
    {
        // Only the first page carries nextPageToken P2; the reply to pageToken=P2 has none, so
        // three files come from two list calls.
        using (var api = new FakeApi(call => Answer(call, c => FakeApi.Reply(c.Url.Contains("pageToken=P2")
            ? "{\"items\":[{\"id\":\"f3\",\"title\":\"c.txt\",\"mimeType\":\"text/plain\",\"fileSize\":\"3\"}]}"
            : "{\"nextPageToken\":\"P2\",\"items\":[{\"id\":\"f1\",\"title\":\"a.csv\",\"mimeType\":\"text/csv\",\"fileSize\":\"12\",\"createdDate\":\"2024-01-02T03:04:05.000Z\",\"parents\":[{\"id\":\"d0\"}]},"
              + "{\"id\":\"f2\",\"title\":\"b.txt\",\"mimeType\":\"text/plain\",\"fileSize\":\"5\"}]}"))))
        {
            var rows = ConnectorFactoryTests.RunTable("GoogleDriveConnector",
                "table=ListFiles&query=" + Web.UrlEncode("'d0' in parents") + "&" + ConnectorFactoryTests.RefreshToken("R-drive-list")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "a.csv", "b.txt", "c.txt" }, rows.Select(r => r["title"].ToString()));
            Assert.Equal("12", rows[0]["fileSize"].ToString());
            Assert.Equal("2024-01-02T03:04:05.000Z", rows[0]["createdDate"]);
            // parentId is taken from the first entry of the parents array.
            Assert.Equal("d0", rows[0]["parentId"]);
            var calls = api.Calls.ToList();
            // The first call is the token request, so the refresh happens before any Drive call.
            Assert.Contains("refresh_token=R-drive-list", calls[0].Body);
            // The query is sent as q, percent-encoded, after maxResults=460.
            Assert.StartsWith("https://www.googleapis.com/drive/v2/files?maxResults=460&q=%27d0%27%20in%20parents", calls[1].Url);
            Assert.EndsWith("&pageToken=P2", calls[2].Url);
        }
    }

    [Fact]
    public void GetRawFileAsTextReadsTheFilesContent()
    {
        using (var api = new FakeApi(call => Answer(call, c => FakeApi.Reply("id,name\n1,x\n", contentType: "text/csv"))))
        {
            var writer = ConnectorFactoryTests.RunTable("GoogleDriveConnector", "table=GetRawFileAsText&fileId=f1&" + ConnectorFactoryTests.RefreshToken("R-drive-raw"));

            // The whole content lands in a single row under the raw column.
            Assert.Equal("id,name\n1,x\n", writer.GetRowsThreadSafe(0).Single()[CONSTS.RAW_Table_Column_Name]);
            // Raw content is fetched with alt=media.
            Assert.Equal("https://www.googleapis.com/drive/v2/files/f1?alt=media", api.Calls.Last().Url);
        }
    }

    [Fact]
    public void AMissingFileGivesDrivesErrorAndFileIdOrUrlIsNeeded()
    {
        using (var api = new FakeApi(call => Answer(call, c => FakeApi.Reply("{\"error\":{\"code\":404,\"message\":\"File not found: nope\"}}", 404))))
        {
            var ex = Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("GoogleDriveConnector", "table=ListFilePermissions&fileId=nope&" + ConnectorFactoryTests.RefreshToken("R-drive-missing")));
            Assert.Contains("404", ex.ToString());
            // The call count is recorded so the next refusal can be shown to send no request.
            var calls = api.Calls.Count;
            Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("GoogleDriveConnector", "table=GetRawFileAsText&" + ConnectorFactoryTests.RefreshToken("R-drive-missing")));
            Assert.Equal(calls, api.Calls.Count);
        }
    }
}
