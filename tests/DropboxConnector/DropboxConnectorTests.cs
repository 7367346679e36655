using System;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.GrpcSupport;
using Xunit;

/// <summary>
/// Dropbox by load URL, with the access token where the program stores it after the OAuth flow; the API is
/// answered by FakeApi.
/// </summary>
[Collection(FakeApi.Collection)]
public class DropboxConnectorTests
{
    private static readonly string Token = "oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("A-dropbox"));

    [Fact]
    public void ListFollowsTheCursorAndReadsTheTaggedEntries()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.EndsWith("/continue")
            ? "{\"entries\":[{\".tag\":\"folder\",\"name\":\"Sub\",\"id\":\"id:3\",\"path_display\":\"/Docs/Sub\"}],\"cursor\":\"C2\",\"has_more\":false}"
            : "{\"entries\":[{\".tag\":\"file\",\"name\":\"a.csv\",\"id\":\"id:1\",\"path_display\":\"/Docs/a.csv\",\"size\":12,\"server_modified\":\"2024-01-02T03:04:05Z\"},"
              + "{\".tag\":\"file\",\"name\":\"b.txt\",\"id\":\"id:2\",\"path_display\":\"/Docs/b.txt\",\"size\":5}],\"cursor\":\"C1\",\"has_more\":true}")))
        {
            var rows = ConnectorFactoryTests.RunTable("DropboxConnector", "table=List&dropboxFolder=/Docs&" + Token).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "a.csv", "b.txt", "Sub" }, rows.Select(r => r["name"].ToString()));
            Assert.Equal(new[] { "file", "file", "folder" }, rows.Select(r => r["tag"].ToString()));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), (DateTime)rows[0]["server_modified"]);
            var calls = api.Calls.ToList();
            Assert.Equal("https://api.dropboxapi.com/2/files/list_folder", calls[0].Url);
            Assert.Contains("\"path\":\"/Docs\"", calls[0].Body);
            Assert.Equal("https://api.dropboxapi.com/2/files/list_folder/continue", calls[1].Url);
            Assert.Contains("\"cursor\":\"C1\"", calls[1].Body);
        }
    }

    [Fact]
    public void StoringAnEmptyFileStartsASessionThatTheFinishCommits()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.EndsWith("/start") ? "{\"session_id\":\"S1\"}" : "{\"name\":\"a.csv\"}")))
        {
            var cfg = MailAndFileServers.Cfg;
            cfg.IsRunningIntegratedInSense = true;
            var upload = (IGrpcUploadHandler)ConnectorFactoryTests.RunTable("DropboxConnector", "table=Store&dropboxUploadPath=/a.csv&" + Token, cfg: cfg)
                .GetRowsThreadSafe(0).Single()[CONSTS.RAW_Table_Column_Name];

            // The host streams an empty file: one empty range, then the end.
            Assert.True(upload.WriteByteRange(new byte[0]));
            Assert.False(upload.WriteByteRange(new byte[0]));
            upload.Complete();

            var calls = api.Calls.ToList();
            Assert.Equal(new[] { "https://content.dropboxapi.com/2/files/upload_session/start", "https://content.dropboxapi.com/2/files/upload_session/finish" }, calls.Select(c => c.Url));
            var finishArg = (string)calls[1].State.GetType().GetProperty("Header").GetValue(calls[1].State);
            Assert.Contains("\"session_id\":\"S1\"", finishArg);
        }
    }

    [Fact]
    public void AFolderWithoutALeadingSlashOrWithoutATokenIsRefused()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("DropboxConnector", "table=List&dropboxFolder=Docs&" + Token));
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("DropboxConnector", "table=List&dropboxFolder=/Docs"));
            Assert.Contains("No access_token found", ex.Message);
            Assert.Empty(api.Calls);
        }
    }

    [Fact]
    public void AMissingFolderGivesDropboxsError()
    {
        using (new FakeApi(call => FakeApi.Reply("{\"error_summary\":\"path/not_found/..\",\"error\":{\".tag\":\"path\",\"path\":{\".tag\":\"not_found\"}}}", 409)))
        {
            var ex = Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("DropboxConnector", "table=List&dropboxFolder=/Nope&" + Token));
            Assert.Contains("409", ex.ToString());
        }
    }
}
