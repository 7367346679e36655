/*
 * Runs the Qualtrics connector's Responses and Surveys tables against API v3 replies that FakeApi
 * serves. Responses follows the export flow: a POST starts an export and returns a progressId,
 * GETs on that progress run until the status is complete with a fileId, and a last GET fetches a
 * zip that Zip builds around one CSV. Surveys pages by following nextPage until it is null. Query
 * supplies the base URL and the master-encrypted API token every run needs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using Xunit;

/// <summary>
/// The Qualtrics connector run by load URL against API v3 answers that FakeApi serves.
/// </summary>
public class QualtricsConnectorTests
{
    private const string Survey = "SV_abcdefghijk12";
    /// <summary>
    /// The export POST, the progress poll and the file download all use this prefix.
    /// </summary>
    private const string Exports = "https://eu.qualtrics.com/API/v3/surveys/" + Survey + "/export-responses";

    private static string Query(string table)
        => "table=" + table + "&baseUrl=" + Web.UrlEncode("https://eu.qualtrics.com") + "&apiToken=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("token"));

    /// <summary>
    /// leaveOpen keeps the memory stream usable after the archive is disposed, and the archive
    /// writes its central directory only when disposed, so ToArray must run after the inner using
    /// ends.
    /// </summary>
    private static byte[] Zip(string csv)
    {
        using (var ms = new MemoryStream())
        {
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var entry = new StreamWriter(zip.CreateEntry("Survey.csv").Open(), Encoding.UTF8))
                entry.Write(csv);
            return ms.ToArray();
        }
    }

    [Fact]
    public void ResponsesAreExportedPolledAndReadFromTheZippedCsvUnderTheChosenHeaderLineAndQuotedLineBreaksStayInTheirCell()
    {
        // The CSV has three header lines, column ids, question texts and ImportId JSON, followed
        // by two answers; csvHeaderRow=2 takes the question texts as column names.
        var csv = "StartDate,Q1\nStart Date,How happy are you?\n{\"ImportId\":\"startDate\"},{\"ImportId\":\"QID1\"}\n2024-01-02 10:00:00,5\n2024-01-03 11:00:00,3\n";
        // A POST starts the export as in progress with ES_1, the poll on ES_1 reports complete
        // with F_1, and any other call gets the zip.
        using (var api = new FakeApi(call =>
                   call.Method == eHTTPMethod.POST ? FakeApi.Reply("{\"result\":{\"percentComplete\":0,\"status\":\"inProgress\",\"progressId\":\"ES_1\"}}")
                   : call.Url.EndsWith("/ES_1") ? FakeApi.Reply("{\"result\":{\"percentComplete\":100,\"status\":\"complete\",\"fileId\":\"F_1\"}}")
                   : new LocalHttpServer.Reply { BodyBytes = Zip(csv), ContentType = "application/zip" }))
        {
            var rows = ConnectorFactoryTests.RunTable("QualtricsConnector", Query("Responses") + "&surveyId=" + Survey + "&csvHeaderRow=2&maxResults=10").GetRowsThreadSafe(0);

            Assert.Equal(new[] { "5", "3" }, rows.Select(r => r["How happy are you?"].ToString()));
            var calls = api.Calls.ToList();
            // The calls come in order: start export, one poll, then the file under F_1.
            Assert.Equal(new[] { Exports, Exports + "/ES_1", Exports + "/F_1/file" }, calls.Select(c => c.Url));
            // maxResults=10 is sent as the export's limit in the POST body.
            Assert.Contains("\"limit\":10", calls[0].Body);

            // A quoted cell may hold a line break, in a header line as in an answer.
            csv = "StartDate,Q1\nStart Date,\"How happy\nare you?\"\n{\"ImportId\":\"startDate\"},{\"ImportId\":\"QID1\"}\n2024-01-04 12:00:00,\"Very\nhappy\"\n";
            var quoted = ConnectorFactoryTests.RunTable("QualtricsConnector", Query("Responses") + "&surveyId=" + Survey + "&csvHeaderRow=3").GetRowsThreadSafe(0);

            // A quoted line break in an answer stays in its cell, read back as
            // Environment.NewLine.
            Assert.Equal("Very" + Environment.NewLine + "happy", quoted.Single()["QID1"].ToString());
        }
    }

    [Fact]
    public void SurveysFollowNextPage()
    {
        // The URL with offset=1 gets the last page, whose nextPage is null.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("offset=1")
                   ? "{\"result\":{\"elements\":[{\"id\":\"SV_2\",\"name\":\"Staff\",\"isActive\":false}],\"nextPage\":null}}"
                   : "{\"result\":{\"elements\":[{\"id\":\"SV_1\",\"name\":\"Customers\",\"isActive\":true}],\"nextPage\":\"https://eu.qualtrics.com/API/v3/surveys?offset=1\"}}")))
        {
            var rows = ConnectorFactoryTests.RunTable("QualtricsConnector", Query("Surveys")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Customers", "Staff" }, rows.Select(r => r["name"].ToString()));
            // isActive arrives as a JSON boolean and is stored as a bool, so ToString gives "True"
            // and "False".
            Assert.Equal(new[] { "True", "False" }, rows.Select(r => r["isActive"].ToString()));
            Assert.Equal(2, api.Calls.Count);
        }
    }

    [Fact]
    public void AMalformedSurveyIdIsRefusedAndAFailedExportThrows()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(call.Method == eHTTPMethod.POST
                   ? "{\"result\":{\"percentComplete\":0,\"status\":\"inProgress\",\"progressId\":\"ES_2\"}}"
                   : "{\"result\":{\"percentComplete\":10,\"status\":\"failed\"}}")))
        {
            var badId = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("QualtricsConnector", Query("Responses") + "&surveyId=42"));
            // The valid id starts an export whose first poll reports failed, so polling stops
            // there.
            var failed = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("QualtricsConnector", Query("Responses") + "&surveyId=" + Survey));

            Assert.Equal("surveyId", badId.ParameterKey);
            Assert.Equal("failed, try this request again", failed.Message);
            // Two calls in all: the malformed id made none, and the failed export made the POST
            // plus a single poll.
            Assert.Equal(2, api.Calls.Count);
        }
    }
}
