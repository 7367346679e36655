using System;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using Xunit;

/// <summary>
/// Box by load URL, with the refresh token where the program stores it after the OAuth flow; Box's token
/// endpoint and API are answered by FakeApi.
/// </summary>
[Collection(FakeApi.Collection)]
public class BoxConnectorTests
{
    private static LocalHttpServer.Reply Answer(FakeApi.Call call, Func<FakeApi.Call, LocalHttpServer.Reply> api)
        => call.Url == "https://api.box.com/oauth2/token"
            ? FakeApi.Reply("{\"access_token\":\"A1\",\"refresh_token\":\"R2\",\"expires_in\":3600}")
            : api(call);

    [Fact]
    public void ListFilesAndFoldersPagesByOffsetAndStampsTheParentFolder()
    {
        using (var api = new FakeApi(call => Answer(call, c => FakeApi.Reply(c.Url.Contains("offset=2")
            ? "{\"total_count\":3,\"limit\":2,\"offset\":2,\"entries\":[{\"type\":\"folder\",\"id\":\"30\",\"name\":\"Sub\"}]}"
            : "{\"total_count\":3,\"limit\":2,\"offset\":0,\"entries\":[{\"type\":\"file\",\"id\":\"10\",\"name\":\"a.csv\",\"sha1\":\"aa\"},"
              + "{\"type\":\"file\",\"id\":\"20\",\"name\":\"b.txt\",\"sha1\":\"bb\"}]}"))))
        {
            var rows = ConnectorFactoryTests.RunTable("BoxConnector", "table=ListFilesAndFolders&folderId=7&" + ConnectorFactoryTests.RefreshToken("R-box-list")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "a.csv", "b.txt", "Sub" }, rows.Select(r => r["name"].ToString()));
            Assert.Equal(new[] { "file", "file", "folder" }, rows.Select(r => r["type"].ToString()));
            Assert.All(rows, r => Assert.Equal("7", r["parentFolderId"].ToString()));
            var calls = api.Calls.ToList();
            Assert.Contains("refresh_token=R-box-list", calls[0].Body);
            Assert.StartsWith("https://api.box.com/2.0/folders/7/items?fields=", calls[1].Url);
            Assert.Contains("offset=2", calls[2].Url);
            Assert.Equal(3, calls.Count);
        }
    }

    [Fact]
    public void AMissingFolderGivesBoxsError()
    {
        using (new FakeApi(call => Answer(call, c => FakeApi.Reply("{\"type\":\"error\",\"status\":404,\"code\":\"not_found\"}", 404))))
        {
            var ex = Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("BoxConnector", "table=ListFilesAndFolders&folderId=999&" + ConnectorFactoryTests.RefreshToken("R-box-missing")));
            Assert.Contains("404", ex.ToString());
        }
    }

    [Fact]
    public void AFolderIdThatIsNotANumberIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("BoxConnector", "table=ListFilesAndFolders&folderId=abc&" + ConnectorFactoryTests.RefreshToken("R-box-refused")));
            Assert.Empty(api.Calls);
        }
    }
}
