/*
 * Runs the second AYLIEN news connector through ConnectorFactoryTests.RunTable against a FakeApi
 * that records each call and returns fixed JSON. The Search test checks that nested fields become
 * underscore-joined columns and arrays become comma-joined text. It also checks that a reply with
 * no next-page cursor leads to a single call whose query starts with the text and page size, and
 * that language=any adds no language filter. The Story test checks that a missing storyId is
 * refused with a parameter exception before any HTTP call.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using Xunit;

public class AYLIENNewsConnectorV2Tests
{
    // The app id and key are encrypted parameters: a load URL carries them as the UI encrypted them.
    private static readonly string Credentials =
        "&appId=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("id1")) + "&appKey=" + Web.UrlEncode(QwcHelpers.MasterEncrypt("key1"));

    [Fact]
    public void SearchListsTheStoriesOfTheNewsApi()
    {
        using (var api = new FakeApi(call => FakeApi.Reply(
            "{\"stories\":[{\"id\":11,\"title\":\"Rates rise\",\"author\":{\"name\":\"Ann\"},\"hashtags\":[\"#rates\",\"#bank\"],\"published_at\":\"2026-12-01T10:00:00Z\"},{\"id\":12,\"title\":\"Rates fall\"}]}")))
        {
            var rows = ConnectorFactoryTests.RunTable("AYLIEN_NewsConnectorV2", "table=Search&text=rates&language=any&maxResults=10" + Credentials).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "11", "12" }, rows.Select(r => r["id"].ToString()));
            Assert.Equal("Ann", rows[0]["author_name"].ToString());
            // The hashtags array is joined with commas into one cell.
            Assert.Equal("#rates,#bank", rows[0]["hashtags"].ToString());
            var url = api.Calls.Single().Url;
            Assert.StartsWith("https://api.aylien.com/news/stories?text=rates&per_page=10", url);
            Assert.DoesNotContain("language%5B%5D=", url);
        }
    }

    [Fact]
    public void StoryWithoutAStoryIdIsRefusedBeforeAnyCall()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            var ex = Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("AYLIEN_NewsConnectorV2", "table=Story" + Credentials));

            Assert.Equal("storyId", ex.ParameterKey);
            // No recorded calls shows the parameter check happens before the connector reaches the
            // API.
            Assert.Empty(api.Calls);
        }
    }
}
