/*
 * Runs the SurveyMonkey connector through RunTable with the access token passed master-encrypted
 * under oauth2_encrypted_access_token, while FakeApi answers by URL and records the calls. Details
 * and Responses are paired fixtures: each answer in Responses points by question, row and choice
 * id into the survey structure in Details, and GetResponses must join the two into flat rows. The
 * other tests check that the survey list follows links.next until it is absent, and that without a
 * token, tables are refused before any call while CanAuthenticate still returns a row.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

/// <summary>
/// The SurveyMonkey connector run by load URL, with the access token where the OAuth flow stores it, against API v3
/// answers that FakeApi serves.
/// </summary>
public class SurveyMonkeyConnectorTests
{
    /// <summary>
    /// Only the table and token go in; tests append their own parameters, such as surveyId.
    /// </summary>
    private static string Query(string table)
        => "table=" + table + "&oauth2_encrypted_access_token=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("sm-token"));

    /// <summary>
    /// A matrix question Q1 with rows R1 and R2 and choices C1 (text Good, weight 1) and C2 (empty
    /// text, weight 0), plus an open-ended Q2 with no answers block.
    /// </summary>
    private const string Details = "{\"id\":\"S1\",\"pages\":[{\"questions\":["
        + "{\"id\":\"Q1\",\"family\":\"matrix\",\"headings\":[{\"heading\":\"Rate us\"}],\"answers\":{"
        + "\"rows\":[{\"id\":\"R1\",\"text\":\"Food\"},{\"id\":\"R2\",\"text\":\"Service\"}],"
        + "\"choices\":[{\"id\":\"C1\",\"text\":\"Good\",\"weight\":1},{\"id\":\"C2\",\"text\":\"\",\"weight\":0}]}},"
        + "{\"id\":\"Q2\",\"family\":\"open_ended\",\"headings\":[{\"heading\":\"Comments?\"}]}]}]}";

    /// <summary>
    /// One response with a custom variable, a contact email in its metadata, and answers: row R1
    /// chose C1, row R2 chose C2, and Q2 has free text.
    /// </summary>
    private const string Responses = "{\"data\":[{\"id\":\"100\",\"custom_variables\":{\"ref\":\"mail\"},"
        + "\"metadata\":{\"contact\":{\"email\":{\"value\":\"ola@example.com\"}}},\"total_time\":60,\"date_created\":\"2024-05-01T10:00:00+00:00\",\"date_modified\":\"2024-05-01T10:01:00+00:00\",\"href\":\"https://api.surveymonkey.net/v3/responses/100\","
        + "\"pages\":[{\"questions\":[{\"id\":\"Q1\",\"answers\":[{\"row_id\":\"R1\",\"choice_id\":\"C1\"},{\"row_id\":\"R2\",\"choice_id\":\"C2\"}]},"
        + "{\"id\":\"Q2\",\"answers\":[{\"text\":\"Great fish\"}]}]}]}],\"links\":{}}";

    [Fact]
    public void GetResponsesGivesOneRowPerAnswerWithItsQuestionSubQuestionAndChoice()
    {
        // A URL containing /details gets the survey structure; every other call gets the
        // responses.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("/details") ? Details : Responses)))
        {
            var rows = ConnectorFactoryTests.RunTable("SurveyMonkeyConnector", Query("GetResponses") + "&surveyId=S1").GetRowsThreadSafe(0);

            // Trace: R1 with C1 gives Good; R2 with C2 has empty choice text and is expected as 0,
            // matching C2's weight; Q2 has no row, so sub_question is empty and the answer is the
            // typed text.
            Assert.Equal(new[] { "Rate us|Food|Good", "Rate us|Service|0", "Comments?||Great fish" },
                rows.Select(r => r["question"] + "|" + r["sub_question"] + "|" + r["answer"]));
            // custom_variables are flattened to key=value and repeated on every answer row of the
            // response.
            Assert.All(rows, r => Assert.Equal("ref=mail", r["custom_variables"]));
            Assert.Equal("ola@example.com", rows[0]["metadata_contact_email"]);
            // Exactly two calls, the details before the bulk responses, each with the decrypted
            // token as the access_token query parameter.
            Assert.Equal(new[] { "https://api.surveymonkey.net/v3/surveys/S1/details?access_token=sm-token",
                                 "https://api.surveymonkey.net/v3/surveys/S1/responses/bulk?access_token=sm-token" },
                api.Calls.Select(c => c.Url));
        }
    }

    [Fact]
    public void GetSurveyListFollowsTheNextLink()
    {
        // Only a URL containing page=2 gets the last page, whose empty links object has no next
        // link.
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("page=2")
                   ? "{\"data\":[{\"id\":\"S2\",\"title\":\"Staff\"}],\"links\":{}}"
                   : "{\"data\":[{\"id\":\"S1\",\"title\":\"Customers\"}],\"links\":{\"next\":\"https://api.surveymonkey.net/v3/surveys?page=2\"}}")))
        {
            var rows = ConnectorFactoryTests.RunTable("SurveyMonkeyConnector", Query("GetSurveyList")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Customers", "Staff" }, rows.Select(r => r["title"].ToString()));
            // Two calls: the first list URL and the next link taken from its answer.
            Assert.Equal(2, api.Calls.Count);
        }
    }

    [Fact]
    public void WithoutATokenTablesAreRefusedAndCanAuthenticateSaysSo()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            // Neither query carries a token, so the table run must throw before any request, with
            // a message about a missing refresh_token.
            var refused = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("SurveyMonkeyConnector", "table=GetSurveyList"));
            // CanAuthenticate answers with authenticated false rather than throwing, and makes no
            // request either.
            var row = ConnectorFactoryTests.RunTable("SurveyMonkeyConnector", "table=CanAuthenticate").GetRowsThreadSafe(0).Single();

            Assert.StartsWith("No refresh_token found for", refused.Message);
            Assert.Equal("false", row["authenticated"]);
            Assert.Empty(api.Calls);
        }
    }
}
