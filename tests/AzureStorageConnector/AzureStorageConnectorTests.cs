using System;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using Xunit;

/// <summary>
/// Azure Storage by load URL, with the refresh token where the program stores it after the OAuth flow; the
/// Azure AD token endpoint and the Blob service are answered by FakeApi.
/// </summary>
[Collection(FakeApi.Collection)]
public class AzureStorageConnectorTests
{
    private const string Container = "https://acct.blob.core.windows.net/files";

    private static LocalHttpServer.Reply Answer(FakeApi.Call call, Func<FakeApi.Call, LocalHttpServer.Reply> blobs)
        => call.Url == "https://login.microsoftonline.com/common/oauth2/token"
            ? FakeApi.Reply("{\"access_token\":\"A1\",\"refresh_token\":\"R2\",\"expires_in\":3600}")
            : blobs(call);

    private static string Page(string blobs, string nextMarker)
        => "<?xml version=\"1.0\" encoding=\"utf-8\"?><EnumerationResults ContainerName=\"" + Container + "\"><Blobs>" + blobs
           + "</Blobs><NextMarker>" + nextMarker + "</NextMarker></EnumerationResults>";

    private static string Blob(string name, int length)
        => "<Blob><Name>" + name + "</Name><Properties><Content-Length>" + length + "</Content-Length><Content-Type>text/plain</Content-Type><BlobType>BlockBlob</BlobType></Properties></Blob>";

    [Fact]
    public void ListBlobsFollowsTheNextMarker()
    {
        using (var api = new FakeApi(call => Answer(call, c => FakeApi.Reply(c.Url.Contains("marker=M2")
            ? Page(Blob("dir/c.txt", 3), "")
            : Page(Blob("a.csv", 12) + Blob("b.txt", 5), "M2"), contentType: "application/xml"))))
        {
            var rows = ConnectorFactoryTests.RunTable("AzureStorageConnector",
                "table=ListBlobs&blobContainerPath=" + Web.UrlEncode(Container) + "&" + ConnectorFactoryTests.RefreshToken("R-azure-list")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "a.csv", "b.txt", "dir/c.txt" }, rows.Select(r => r["Name"].ToString()));
            Assert.Equal("12", rows[0]["Content-Length"].ToString());
            var calls = api.Calls.ToList();
            Assert.Contains("resource=" + Web.UrlEncode("https://storage.azure.com/"), calls[0].Body);
            Assert.StartsWith(Container + "?restype=container&comp=list&maxresults=", calls[1].Url);
            Assert.EndsWith("&marker=M2", calls[2].Url);
        }
    }

    [Fact]
    public void AMissingContainerGivesTheBlobServicesError()
    {
        using (new FakeApi(call => Answer(call, c => FakeApi.Reply(
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>ContainerNotFound</Code><Message>The specified container does not exist.</Message></Error>", 404, "application/xml"))))
        {
            var ex = Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("AzureStorageConnector",
                "table=ListBlobs&blobContainerPath=" + Web.UrlEncode(Container + "x") + "&" + ConnectorFactoryTests.RefreshToken("R-azure-missing")));
            Assert.Contains("404", ex.ToString());
        }
    }

    [Fact]
    public void WithoutAContainerPathNothingIsAsked()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("AzureStorageConnector", "table=ListBlobs&" + ConnectorFactoryTests.RefreshToken("R-azure-refused")));
            Assert.Empty(api.Calls);
        }
    }
}
