using System;
using System.IO;
using System.Linq;
using AmazonS3Connector.Helpers;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using Xunit;

/// <summary>
/// Amazon S3 by load URL with its access and secret keys; S3 is answered by FakeApi. The SigV4 signer is
/// checked against a worked example of the public S3 documentation.
/// </summary>
[Collection(FakeApi.Collection)]
public class AmazonS3ConnectorTests
{
    private static readonly string Keys = "accessKey=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("AKIDTEST"))
                                          + "&secretKey=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("secret/TEST"));

    private static string Listing(string contents, string nextToken)
        => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Name>b1</Name>"
           + "<IsTruncated>" + (nextToken != null ? "true" : "false") + "</IsTruncated>"
           + (nextToken != null ? "<NextContinuationToken>" + nextToken + "</NextContinuationToken>" : "") + contents + "</ListBucketResult>";

    private static string Object(string key, int size)
        => "<Contents><Key>" + key + "</Key><LastModified>2024-01-02T03:04:05.000Z</LastModified><ETag>\"e\"</ETag><Size>" + size + "</Size><StorageClass>STANDARD</StorageClass></Contents>";

    [Fact]
    public void ListObjectsFollowsTheContinuationToken()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("continuation-token=T2")
            ? Listing(Object("docs/c.txt", 3), null)
            : Listing(Object("a.csv", 12) + Object("b.txt", 5), "T2"), contentType: "application/xml")))
        {
            var rows = ConnectorFactoryTests.RunTable("AmazonS3Connector",
                "table=ListObjects&region=eu-west-1&bucketName=b1&" + Keys).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "a.csv", "b.txt", "docs/c.txt" }, rows.Select(r => r["Key"].ToString()));
            Assert.Equal("12", rows[0]["Size"].ToString());
            var calls = api.Calls.ToList();
            Assert.Equal("https://b1.s3.eu-west-1.amazonaws.com/?list-type=2&max-keys=1000", calls[0].Url);
            Assert.Equal("https://b1.s3.eu-west-1.amazonaws.com/?list-type=2&max-keys=1000&continuation-token=T2", calls[1].Url);
        }
    }

    [Fact]
    public void AMissingBucketGivesS3sErrorAndABucketNameIsNeededAndAFailedUploadGivesAnErrorRowAndAnEmptyFileUploadsAsOneEmptyPart()
    {
        using (var api = new FakeApi(call => call.Url.EndsWith("?uploads") ? FakeApi.Reply("busy", contentType: "text/plain")
            : FakeApi.Reply("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>NoSuchBucket</Code><Message>The specified bucket does not exist</Message></Error>", 404, "application/xml")))
        {
            var ex = Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("AmazonS3Connector", "table=ListObjects&region=eu-west-1&bucketName=nope&" + Keys));
            Assert.Contains("NoSuchBucket", ex.Message);
            Assert.Single(api.Calls);
            Assert.ThrowsAny<Exception>(() => ConnectorFactoryTests.RunTable("AmazonS3Connector", "table=ListObjects&region=eu-west-1&" + Keys));
            Assert.Single(api.Calls);

            var file = Path.Combine(MailAndFileServers.NewLocalFolder(), "a.csv");
            File.WriteAllText(file, "id\n1\n");
            var upload = ConnectorFactoryTests.RunTable("AmazonS3Connector", "table=Upload&region=eu-west-1&bucketName=b1&objectKey=a.csv&uploadFile=" + Web.UrlEncode(file) + "&" + Keys, cfg: MailAndFileServers.Cfg).GetRowsThreadSafe(0).Single();
            Assert.Equal(new[] { "error", "Data at the root level is invalid. Line 1, position 1." }, new[] { upload["status"], upload["error_message"] });
        }

        // The bucket's requests reach FakeApi, so the bodies written to them are seen; every answer carries an upload id and an ETag.
        var reply = FakeApi.Reply("<?xml version=\"1.0\" encoding=\"UTF-8\"?><InitiateMultipartUploadResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><UploadId>U1</UploadId></InitiateMultipartUploadResult>", contentType: "application/xml");
        reply.Headers["ETag"] = "\"e1\"";
        using (var api = new FakeApi(call => reply, "b1.s3.eu-west-1.amazonaws.com"))
        {
            var empty = Path.Combine(MailAndFileServers.NewLocalFolder(), "empty.csv");
            File.WriteAllText(empty, "");
            var upload = ConnectorFactoryTests.RunTable("AmazonS3Connector", "table=Upload&region=eu-west-1&bucketName=b1&objectKey=empty.csv&uploadFile=" + Web.UrlEncode(empty) + "&" + Keys, cfg: MailAndFileServers.Cfg).GetRowsThreadSafe(0).Single();

            Assert.Equal(new[] { "OK", "" }, new[] { upload["status"], upload["error_message"] });
            Assert.Equal("<CompleteMultipartUpload><Part><PartNumber>1</PartNumber><ETag>\"e1\"</ETag></Part></CompleteMultipartUpload>",
                api.Calls.Single(c => c.Url == "https://b1.s3.eu-west-1.amazonaws.com/empty.csv?uploadId=U1").Body);
        }
    }

    /// <summary>
    /// "Example: GET Bucket (List Objects)" of the S3 SigV4 documentation (header-based authentication).
    /// </summary>
    [Fact]
    public void TheSignatureMatchesTheDocumentedListObjectsExample()
    {
        var request = AmazonRequestHelper.BuildRequest("us-east-1", "AKIAIOSFODNN7EXAMPLE", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY",
            "https://examplebucket.s3.amazonaws.com/?max-keys=2&prefix=J", "GET", null, null, new DateTime(2013, 5, 24, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20130524/us-east-1/s3/aws4_request,SignedHeaders=host;x-amz-content-sha256;x-amz-date,"
                     + "Signature=34b48302e7b5fa45bde8084f4b7868a86f0a534bc59db6670ed5711ef69dc6f7", request.Headers["Authorization"]);
    }
}
