/*
 * Runs the Strava connector against FakeApi on the Strava host. The first test refreshes the
 * access token from a stored refresh token, reads Activities page by page until an empty page, and
 * then exchanges a login code through the token parameter's OAuth2 implementation. The second
 * shows that without a refresh token both a data table and CanAuthenticate throw the same message
 * before any call is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using Xunit;

[Collection(FakeApi.Collection)]
public class StravaConnectorTests
{
    [Fact]
    public void ActivitiesRefreshTheAccessTokenAndPageUntilAnEmptyPageAndTheCodeExchangeKeepsTheAccessToken()
    {
        // expires_at is given as Unix seconds six hours from now.
        long expiresAt = (long)(DateTime.UtcNow.AddHours(6) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        using (var api = new FakeApi(call =>
        {
            if (call.Url == "https://www.strava.com/oauth/token")
                return FakeApi.Reply("{\"access_token\":\"strava-a1\",\"refresh_token\":\"strava-r1\",\"expires_at\":" + expiresAt + "}");
            // Matching "page=1&" instead of "page=1" keeps page numbers such as 10 or 12 from
            // matching too.
            if (call.Url.Contains("page=1&"))
                return FakeApi.Reply("[{\"id\":11,\"name\":\"Morning Run\",\"distance\":5012.3,\"type\":\"Run\"},{\"id\":12,\"name\":\"Ride\",\"distance\":20100,\"type\":\"Ride\"}]");
            if (call.Url.Contains("page=2&"))
                return FakeApi.Reply("[{\"id\":13,\"name\":\"Swim\",\"distance\":1500,\"type\":\"Swim\"}]");
            // Every later page is empty, which is what ends the paging.
            return FakeApi.Reply("[]");
        }, "www.strava.com"))
        {
            var rows = ConnectorFactoryTests.RunTable("StravaConnector", "table=Activities&" + ConnectorFactoryTests.RefreshToken("strava-r1")).GetRowsThreadSafe(0);

            Assert.Equal(new[] { "Morning Run", "Ride", "Swim" }, rows.Select(r => r["name"].ToString()));
            var refresh = api.Calls.First();
            Assert.Contains("grant_type=refresh_token", refresh.Body);
            Assert.Contains("refresh_token=strava-r1", refresh.Body);
            // After the one refresh, pages 1, 2 and 3 are requested; page 3 is empty and no page 4
            // is asked for.
            Assert.Equal(new[] { 1, 2, 3 }, api.Calls.Skip(1).Select(c => int.Parse(Web.ParseQueryString(new Uri(c.Url).Query, true)["page"])));

            // The code from the login screen is exchanged as the OAuth2 module does it: through the token parameter's implementation.
            var oauth2 = new ConnectorFactory(new StandaloneFilter(new List<string>())).CreateConnectorWrapper("StravaConnector", ConnectorCfgBuilder.StandaloneTestServices)
                .Connector.GetTableSet().GetAllParameters().OfType<ParameterOAuth2Token>().Single().OAuth2Implementation;
            var token = oauth2.ConvertCodeToToken("code-1");

            Assert.Equal("strava-a1", token.access_token);
            Assert.Equal("strava-r1", token.refresh_token);
            // The exchange is the latest call, with the code in its form body.
            Assert.Contains("code=code-1", api.Calls.Last().Body);
        }
    }

    [Fact]
    public void WithoutARefreshTokenEveryTableIsRefusedWithoutCallingStrava()
    {
        using (var api = new FakeApi(call => FakeApi.Reply("{}"), "www.strava.com"))
        {
            var ex = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("StravaConnector", "table=Activities"));
            var auth = Assert.Throws<APIConnectorException>(() => ConnectorFactoryTests.RunTable("StravaConnector", "table=CanAuthenticate"));

            Assert.StartsWith("No refresh token found", ex.Message);
            // Unlike connectors that return a false row, here CanAuthenticate throws with the same
            // message as the data table.
            Assert.Equal(ex.Message, auth.Message);
            Assert.Empty(api.Calls);
        }
    }
}
