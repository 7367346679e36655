/*
 * Tests the OAuth2 helpers against a LocalHttpServer that is both the token endpoint and the API.
 * TestProvider posts form data to /token and maps the JSON reply to an OAuth2Token. The
 * refresh-token helper keeps tokens in an in-memory cache and, as the test shows, refreshes only
 * on first use or once the cached token has expired. The second test checks that in URL mode the
 * token is added as an encoded query parameter, the fragment is dropped and no Authorization
 * header is sent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Dummy_Implementations;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using Xunit;

public class OAuth2APIHelperTests
{
    /// <summary>
    /// A provider whose token endpoint is the test server.
    /// </summary>
    private sealed class TestProvider : IOAuth2ImplementationRefreshToken
    {
        private readonly string _tokenUrl;
        public TestProvider(string tokenUrl) { _tokenUrl = tokenUrl; }

        /// <summary>
        /// The property names match the JSON fields so Json.FromJson can fill them; expires_in is
        /// copied into expires_in_seconds.
        /// </summary>
        private class TokenJson { public string access_token { get; set; } public string refresh_token { get; set; } public int expires_in { get; set; } }

        private OAuth2Token Post(Dictionary<string, string> form)
        {
            // Posts the form URL-encoded and asks for a JSON reply.
            var t = Json.FromJson<TokenJson>(Web.HttpWebRequestPost(_tokenUrl, Web.GetHttpPostString(form), "application/x-www-form-urlencoded", "application/json"));
            return new OAuth2Token { access_token = t.access_token, refresh_token = t.refresh_token, expires_in_seconds = t.expires_in };
        }

        public OAuth2Token ConvertCodeToToken(string code) => Post(new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", code } });
        public OAuth2Token RefreshAccessToken(string refresh_token) => Post(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", refresh_token } });

        public OAuth2MetaData GetMetaData() => new OAuth2MetaData();
        public List<string> GetOAuthUrls() => new List<string> { _tokenUrl };
        public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state) => new OAuth2LoginScreenInfo(usePopup, _tokenUrl);
        public bool SupportsStateVerification => false;
        public bool HasTokenInRedirect => false;
        public void OnOAuthFlowStarting() { }
        public void OnOAuthFlowFinished() { }
        public string[] GetSensitiveUrlParams() => new[] { "access_token" };
        public bool PreventEmbeddingTokenInRequestUrl => false;
    }

    [Fact]
    public void CodeIsExchangedAndTheAccessTokenIsRefreshedOnlyOnceItHasExpired()
    {
        int refreshes = 0;
        using (var server = new LocalHttpServer(r =>
        {
            // Any path other than the token path echoes back the Authorization header, so the test
            // can see which access token was sent.
            if (r.PathAndQuery != "/token")
                return new LocalHttpServer.Reply { Body = r.Headers["Authorization"] };
            var form = Web.ParseQueryString(r.Body, true);
            if (form["grant_type"] == "authorization_code" && form["code"] == "c-1")
                return new LocalHttpServer.Reply { Body = "{\"access_token\":\"A0\",\"refresh_token\":\"R\",\"expires_in\":3600}" };
            if (form["grant_type"] == "refresh_token" && form["refresh_token"] == "R")
                return new LocalHttpServer.Reply { Body = "{\"access_token\":\"A" + Interlocked.Increment(ref refreshes) + "\",\"expires_in\":3600}" };
            // Any other grant, such as an unknown code, gets an invalid_grant 400.
            return new LocalHttpServer.Reply { Status = 400, Body = "{\"error\":\"invalid_grant\"}" };
        }))
        {
            var provider = new TestProvider(server.Url + "/token");
            var tracker = new DummyAPIUsageTracker();
            var api = new OAuth2WithRefreshTokenAPIHelper(provider, new HttpHelper(new TestLogger(), false, true),
                new InMemoryOAuth2AccessTokenCachingService(), tracker);

            // The exchange goes through the provider directly and yields A0, which no API call
            // ever sends. The first GetWithRefreshToken refreshes from R instead.
            var token = provider.ConvertCodeToToken("c-1");
            Assert.Equal("R", token.refresh_token);

            Func<string> get = () => api.GetWithRefreshToken(server.Url + "/me", token.refresh_token, TrackingInfo.Table("me")).ReadString();
            // The first call refreshes to A1. The second reuses A1 from the cache, so refreshes
            // stays at 1.
            Assert.Equal("Bearer A1", get());
            Assert.Equal("Bearer A1", get());
            Assert.Equal(1, refreshes);

            // Moving the cached token's expiry into the past makes the next call refresh, which
            // gives A2.
            api.GetCurrentToken("R").Expires = DateTime.Now.AddSeconds(-1);
            Assert.Equal("Bearer A2", get());
            Assert.Equal(2, refreshes);
            // There is one log per GetWithRefreshToken call; the two refreshes add none.
            Assert.Equal(3, tracker.Logs.Count);
        }
    }

    [Fact]
    public void TokenGoesInTheQueryStringWhenSetSo()
    {
        using (var server = new LocalHttpServer(r => new LocalHttpServer.Reply { Body = r.PathAndQuery + "|" + r.Headers["Authorization"] }))
        {
            var api = new OAuth2APIHelper(new HttpHelper(new TestLogger(), false, true), new DummyAPIUsageTracker());
            // The access token goes into the URL under the name "token" instead of a header.
            api.SetAccessTokenMode(eOAuth2AccessTokenPlacement.InUrlAs_access_token, "token");

            // "t/1" contains a '/' that has to be encoded, and the "#top" fragment must not be
            // sent.
            var body = api.GetWithAccessToken(server.Url + "/list?x=1#top", "t/1", TrackingInfo.Table("list")).ReadString();

            // The token is appended to the existing query with '&', and '/' becomes %2F. The empty
            // text after '|' shows that no Authorization header was sent.
            Assert.Equal("/list?x=1&token=t%2F1|", body);
        }
    }
}
