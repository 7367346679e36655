/*
 * Runs the Twitter connector by load URL, with FakeApi answering api.twitter.com. Run supplies the
 * consumer key and secret through settings and the encrypted user token and secret as parameters,
 * and it shares one in-memory store between runs. That shared store lets a Post_FollowerIds_Info
 * run read what an earlier FollowerIds run stored under the same request stamp. The tests cover
 * search and timeline paging, follower-id cursors and rate limits, number formatting under a
 * comma-decimal culture, and parameter checks that stop a run before any call.
 */
using System;
using System.Linq;
using System.Reflection;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Implementations;
using Xunit;

/// <summary>
/// The Twitter connector run by load URL, its API answered by FakeApi. The consumer key and secret come from the
/// connector settings, the user's token and secret from the token parameter, encrypted as the program stores them.
/// </summary>
[Collection(FakeApi.Collection)]
public class TwitterConnectorTests
{
    // The OAuth1 helper sends its signed requests itself, not through HttpHelper.
    static TwitterConnectorTests() => FakeApi.Redirect("https://api.twitter.com/");

    /// <summary>
    /// Returns the consumer key and secret for those two keys only, and null for everything else.
    /// The OAuth2 client values go unused by this OAuth1 connector.
    /// </summary>
    private sealed class ConsumerSettings : IConnectorSettings
    {
        public string Get(string connectorId, string key) => key == "ConsumerKey" ? "ck" : key == "ConsumerSecret" ? "cs" : null;
        public string GetClientId(string connectorId) => null;
        public string GetClientSecret(string connectorId) => null;
        public string GetRedirectUrl(string connectorId) => null;
    }

    // One store for the connector and user, as the program keeps it, so a Post_..._Info table finds what its parent kept.
    private static readonly InMemoryStore Store = new InMemoryStore();

    /// <summary>
    /// MemberwiseClone makes a shallow copy of the shared standalone config, so setting its
    /// settings and store here leaves the shared instance unchanged. The token and secret are
    /// encrypted with the master encryptor and URL-encoded, so each arrives as a single query
    /// value.
    /// </summary>
    private static DummyTableWriter Run(string table, string parameters = "")
    {
        var cfg = (ConnectorCfg)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(ConnectorCfgBuilder.StandaloneTestServices, null);
        cfg.ConnectorSettings = new ConsumerSettings();
        cfg.GetConnectorAndUserScopedInMemoryStore = () => Store;
        var enc = DalnebexHelpers.GetMasterEncryptor();
        return ConnectorFactoryTests.RunTable("TwitterConnector", "connectorID=TwitterConnector&table=" + table + parameters
            + "&oauth1_token_encrypted=" + Web.UrlEncode(enc.Encrypt("user-token"))
            + "&oauth1_token_secret_encrypted=" + Web.UrlEncode(enc.Encrypt("user-secret")) + "&format=csv", null, cfg);
    }

    /// <summary>
    /// A minimal status with a fixed created_at, full_text (read back as the text column), two
    /// hashtags and a nested user. The search test expects the hashtags as "cats,pets" and a count
    /// of 2.
    /// </summary>
    private static string Status(long id, string text = "hello", string user = "alice")
        => "{\"id\":" + id + ",\"created_at\":\"Tue Nov 19 11:04:00 +0000 2013\",\"full_text\":\"" + text + "\",\"lang\":\"en\","
         + "\"entities\":{\"hashtags\":[{\"text\":\"cats\"},{\"text\":\"pets\"}]},\"user\":{\"id\":7,\"screen_name\":\"" + user + "\"}}";

    /// <summary>
    /// A 429 reply with error code 88 and an x-rate-limit-reset header fifteen minutes ahead in
    /// Unix time. From that header the connector can work out its reset time.
    /// </summary>
    private static LocalHttpServer.Reply RateLimited()
    {
        var reply = FakeApi.Reply("{\"errors\":[{\"code\":88,\"message\":\"Rate limit exceeded\"}]}", 429);
        reply.Headers["x-rate-limit-reset"] = APIConnectorInterfaces.Helpers.UnixTime.ConvertToUnixTime(DateTime.UtcNow.AddMinutes(15)).ToString();
        return reply;
    }

    [Fact]
    public void SearchWritesOneRowPerStatusWithItsGeoPoint()
    {
        // The legacy geo point lists latitude first; the GeoJSON coordinates list longitude first.
        var located = Status(11, "cats are great").Replace("\"lang\"",
            "\"geo\":{\"type\":\"Point\",\"coordinates\":[59.91,10.75]},\"coordinates\":{\"type\":\"Point\",\"coordinates\":[10.75,59.91]},\"lang\"");
        // Only the first status gets geo and coordinates points, and the second has none.
        using (var api = new FakeApi(call => FakeApi.Reply("{\"statuses\":[" + located + "," + Status(12, "so are dogs", "bob") + "],\"search_metadata\":{\"count\":100}}")))
        {
            var rows = Run("Search", "&searchTerm=cats").GetRowsThreadSafe(0);

            Assert.Equal(new[] { "cats are great", "so are dogs" }, rows.Select(r => r["text"].ToString()));
            Assert.Equal(new[] { "alice", "bob" }, rows.Select(r => r["user_screen_name"].ToString()));
            Assert.Equal("cats,pets", rows[0]["hash_tags"].ToString());
            Assert.Equal("2", rows[0]["hashtag_count"].ToString());
            // The +0000 offset in created_at leaves the parsed hour at 11.
            Assert.Equal(new DateTime(2013, 11, 19, 11, 4, 0), rows[0]["created_at"]);
            var url = api.Calls.Single().Url;
            Assert.StartsWith("https://api.twitter.com/1.1/search/tweets.json?", url);
            Assert.Contains("q=cats", url);

            // SearchAdvanced adds the point columns. Both read latitude 59.91 and longitude 10.75
            // even though the two arrays list them in opposite orders.
            var all = Run("SearchAdvanced", "&searchTerm=cats").GetRowsThreadSafe(0);
            Assert.Equal(new[] { "59.91", "10.75" }, new[] { all[0]["geo_latitude"].ToString(), all[0]["geo_longitude"].ToString() });
            Assert.Equal(new[] { "59.91", "10.75" }, new[] { all[0]["coordinates_latitude"].ToString(), all[0]["coordinates_longitude"].ToString() });
        }
    }

    [Fact]
    public void SearchFollowsNextResultsAfterAFullPageAndATimelinePagesBelowTheOldestIdAndFollowerIdsStartAtTheCursorAndKeepTheirPlaceWhenRateLimited()
    {
        // A page of 90 statuses with next_results. The request for max_id=999 returns one status
        // and no next_results, which ends paging: 90 + 1 = 91 rows from 2 calls.
        var fullPage = "{\"statuses\":[" + string.Join(",", Enumerable.Range(0, 90).Select(n => Status(1000 + n))) + "],"
            + "\"search_metadata\":{\"next_results\":\"?max_id=999&q=cats&count=100&include_entities=1&result_type=mixed\"}}";
        using (var api = new FakeApi(call => FakeApi.Reply(call.Url.Contains("max_id=999") ? "{\"statuses\":[" + Status(5, "last") + "],\"search_metadata\":{}}" : fullPage)))
        {
            var rows = Run("Search", "&searchTerm=cats").GetRowsThreadSafe(0);

            Assert.Equal(91, rows.Count);
            Assert.Equal("last", rows[90]["text"].ToString());
            Assert.Equal(2, api.Calls.Count);
            Assert.Contains("tweet_mode=extended", api.Calls.Last().Url);
        }

        // The timeline first returns 300 and 299. The next request asks below the oldest id
        // (max_id=298) and gets 250, and then max_id=249 returns an empty array, which stops after
        // 3 calls.
        using (var api = new FakeApi(call => FakeApi.Reply(
            call.Url.Contains("max_id=298") ? "[" + Status(250) + "]" : call.Url.Contains("max_id=249") ? "[]" : "[" + Status(300) + "," + Status(299) + "]")))
        {
            var rows = Run("HomeTimeline").GetRowsThreadSafe(0);

            Assert.Equal(new[] { "300", "299", "250" }, rows.Select(r => r["id"].ToString()));
            Assert.Equal(3, api.Calls.Count);
            Assert.All(api.Calls, c => Assert.StartsWith("https://api.twitter.com/1.1/statuses/home_timeline.json?", c.Url));
        }

        // The caller's cursor=1500 goes on the only call, and next_cursor 0 ends paging. The info
        // table stored under stamp s1 then reads "0" and "false".
        using (var api = new FakeApi(call => FakeApi.Reply("{\"ids\":[1,2],\"next_cursor\":0}")))
        {
            var rows = Run("FollowerIds", "&userName=alice&cursor=1500&requestStamp=s1").GetRowsThreadSafe(0);

            Assert.Equal(new[] { "1", "2" }, rows.Select(r => r["id"].ToString()));
            Assert.Contains("cursor=1500", api.Calls.Single().Url);
            var info = Run("Post_FollowerIds_Info", "&requestStamp=s1").GetRowsThreadSafe(0).Single();
            Assert.Equal(new[] { "0", "false" }, new[] { info["next_cursor"], info["was_rate_limited"] });
        }

        // The first page gives ids 3 and 4 with next_cursor 1600, and the request for 1600 is
        // rate-limited. With ignoreRateLimitErrors left at its default, the kept rows survive and
        // the info table records 1600 and "true" so a later run can resume there.
        using (var api = new FakeApi(call => call.Url.Contains("cursor=1600")
            ? RateLimited() : FakeApi.Reply("{\"ids\":[3,4],\"next_cursor\":1600}")))
        {
            var rows = Run("FollowerIds", "&userName=alice&requestStamp=s2").GetRowsThreadSafe(0);

            Assert.Equal(new[] { "3", "4" }, rows.Select(r => r["id"].ToString()));
            var info = Run("Post_FollowerIds_Info", "&requestStamp=s2").GetRowsThreadSafe(0).Single();
            Assert.Equal(new[] { "1600", "true" }, new[] { info["next_cursor"], info["was_rate_limited"] });
        }
    }

    [Fact]
    public void TrendsNearLocationSendsTheLatitudeAsTypedWhereACommaIsTheDecimalMark()
    {
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // de-DE uses a comma as its decimal mark. The long typed as "10,75" must still go out as
        // 10.75, and the original culture is restored in finally so other tests are unaffected.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            using (var api = new FakeApi(call => FakeApi.Reply("[{\"name\":\"Oslo\",\"woeid\":862592}]")))
            {
                var rows = Run("TrendsNearLocation", "&lat=59.5&long=10,75").GetRowsThreadSafe(0);

                Assert.Equal("Oslo", rows.Single()["name"].ToString());
                Assert.Contains("lat=59.5&long=10.75", api.Calls.Single().Url);
            }
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AnEmptySearchTermIsRefusedBeforeAnyCall()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}")))
        {
            // The empty term is refused with the parameter key and a user message, and no request
            // is sent.
            var ex = Assert.Throws<APIConnectorInvalidParameterException>(() => Run("Search", "&searchTerm="));

            Assert.Equal("searchTerm", ex.ParameterKey);
            Assert.Equal("You must enter a value for the searchTerm parameter (Search Query).", ex.UserMessage);
            Assert.Empty(api.Calls);
        }
    }

    [Fact]
    public void ARateLimitedTimelineGivesNoRowsOnlyWhenRateLimitErrorsAreIgnored()
    {
        using (var api = new FakeApi(call => RateLimited()))
        {
            // By default the 429 gives an empty result that still has its columns, such as
            // user_screen_name.
            var writer = Run("UserTimeline", "&userName=alice");

            Assert.Empty(writer.GetRowsThreadSafe(0));
            Assert.Contains(writer.GetColsThreadSafe(), c => c.ColumnName == "user_screen_name");
            var ex = Assert.ThrowsAny<Exception>(() => Run("UserTimeline", "&userName=alice&ignoreRateLimitErrors=false"));
            Assert.Equal(429, (int?)WebExceptionDetails.FindAndParseWebException(ex)?.HttpStatusCode);
            // One call per run: neither run retried the 429 before finishing or throwing.
            Assert.Equal(2, api.Calls.Count);
        }
    }
}
