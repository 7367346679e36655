/*
 * Checks HMAC-SHA1 request signing two ways. Enc and Sign form an independent signer, which is
 * first pinned to a fixed expected signature. It then recomputes the signature of a real request
 * that OAuth1APIHelper sends through TestImplementation to a LocalHttpServer. The nonce and
 * timestamp are fixed through the helper's test hooks so signatures repeat. The server test
 * rebuilds the signed parameters from the received query string and Authorization header, requires
 * the sent oauth_signature to match, and requires exactly one usage-tracker log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Dummy_Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using Xunit;

public class OAuth1APIHelperTests
{
    /// <summary>
    /// One object serves as both providers, so every signature uses the same nonce and timestamp.
    /// </summary>
    private sealed class Fixed : INonceProvider, ITotalUnixSecondsProvider
    {
        public string Nonce => "kllo9940pd9333jh";
        public int TotalUnixSeconds => 1191242096;
    }

    /// <summary>
    /// Signs with OAuth1Helper; only CreateRequest is needed here.
    /// </summary>
    private sealed class TestImplementation : IOAuth1Implementation
    {
        /// <summary>
        /// These are the consumer key and secret; the secret must equal the consumerSecret the
        /// tests pass to Sign.
        /// </summary>
        private readonly OAuth1Helper _helper = new OAuth1Helper("dpf43f3p2l4k3l03", "kd24iq12o263ja94");
        public TestImplementation()
        {
            // The providers must be replaced before any CreateRequest call, or the nonce and
            // timestamp would change between runs.
            _helper.SetNonceProviderForTest(new Fixed());
            _helper.SetTotalUnixSecondsProviderForTest(new Fixed());
        }
        public HttpWebRequest CreateRequest(string httpMethod, string urlWithoutQueryParams, IDictionary<string, string> unencodedUrlParams, string jsonPayload, string token, string token_secret)
            => _helper.CreateRequest(httpMethod, urlWithoutQueryParams, unencodedUrlParams, jsonPayload, token, token_secret);
        public OAuth1MetaData GetMetaData() => throw new NotImplementedException();
        public List<string> GetRequiredHTTPEndpoints() => throw new NotImplementedException();
        public TokenAndTokenSecret GetTokenAndTokenSecret() => throw new NotImplementedException();
        public string GetAuthUri(TokenAndTokenSecret tokenAndTokenSecret) => throw new NotImplementedException();
        public UpgradedTokenAndTokenSecret UpgradeTokenAndTokenSecret(string token, string token_secret, string verifier) => throw new NotImplementedException();
    }

    /// <summary>
    /// RFC 3986 unreserved characters stay, every other UTF-8 byte becomes %XX (RFC 5849 3.6).
    /// </summary>
    private static string Enc(string s)
        => string.Concat(Encoding.UTF8.GetBytes(s).Select(b =>
            (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || "-._~".IndexOf((char)b) >= 0
                ? ((char)b).ToString() : "%" + b.ToString("X2")));

    /// <summary>
    /// RFC 5849 3.4.1 base string (parameters encoded, then sorted by name and value) and 3.4.2
    /// HMAC-SHA1 key.
    /// </summary>
    private static string Sign(string method, string baseUri, IEnumerable<KeyValuePair<string, string>> parameters, string consumerSecret, string tokenSecret)
    {
        // Each pair is encoded first, then sorted by encoded name and then by encoded value, using
        // ordinal comparison. For example, "oauth_nonce" sorts before "oauth_token", and two pairs
        // with the same name are ordered by value.
        var normalised = string.Join("&", parameters.Select(p => new[] { Enc(p.Key), Enc(p.Value) })
            .OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal)
            .Select(p => p[0] + "=" + p[1]));
        // The already-joined parameter string is encoded a second time, so "a=b&c=d" appears as
        // "a%3Db%26c%3Dd".
        var baseString = method.ToUpperInvariant() + "&" + Enc(baseUri) + "&" + Enc(normalised);
        // The key is the encoded consumer secret and the encoded token secret joined by '&'. An
        // empty token secret leaves the key ending in '&'.
        using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Enc(consumerSecret) + "&" + Enc(tokenSecret))))
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
    }

    private static KeyValuePair<string, string> Pair(string k, string v) => new KeyValuePair<string, string>(k, v);

    [Fact]
    public void IndependentSignerMatchesTheRfcExample()
    {
        var parameters = new[]
        {
            Pair("file", "vacation.jpg"), Pair("size", "original"), Pair("oauth_consumer_key", "dpf43f3p2l4k3l03"),
            Pair("oauth_token", "nnpp935s01sl7vtp"), Pair("oauth_signature_method", "HMAC-SHA1"),
            Pair("oauth_timestamp", "1191242096"), Pair("oauth_nonce", "kllo9940pd9333jh"), Pair("oauth_version", "1.0")
        };
        // With these fixed inputs the signer must give this exact value, which anchors the later
        // comparison against the helper.
        Assert.Equal("tR3+Ty81lMeYAr/Fid0kMTYa/WM=", Sign("GET", "http://photos.example.net/photos", parameters, "kd24iq12o263ja94", "pfkkdhi9sl3r4s00"));
    }

    [Fact]
    public void SignedRequestCarriesTheSignatureTheServerRecomputes()
    {
        using (var server = new LocalHttpServer(r => new LocalHttpServer.Reply { Body = "[]" }))
        {
            var tracker = new DummyAPIUsageTracker();
            var api = new OAuth1APIHelper(new TestImplementation(), tracker, allowLocalHostAccess: true);

            // Uri.UnescapeDataString does not turn '+' into a space. So for the Contains check
            // below to pass, the '+' must reach the server as an encoded space, with the é and '&'
            // also encoded and '!' kept. The returned response is disposed straight away.
            api.MakeRequest(eHTTPMethod.GET, server.Url + "/1.1/search?q=caf%C3%A9+%26+tea!&count=2", "nnpp935s01sl7vtp", "pfkkdhi9sl3r4s00",
                null, null, TrackingInfo.Operation("search")).Dispose();

            Assert.True(server.Requests.TryDequeue(out var received));
            var header = received.Headers["Authorization"];
            Assert.StartsWith("OAuth ", header);
            // Removes "OAuth ", splits on ", " into name="value" parts, splits each part at its
            // first '=' only, trims the quotes and unescapes both sides.
            var oauth = header.Substring(6).Split(new[] { ", " }, StringSplitOptions.None)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Trim('"')));
            // The query is split the same way; every part must contain '=' or p[1] throws.
            var query = received.PathAndQuery.Split('?')[1].Split('&').Select(p => p.Split('='))
                .Select(p => Pair(Uri.UnescapeDataString(p[0]), Uri.UnescapeDataString(p[1])));
            Assert.Contains(Pair("q", "café & tea!"), query);

            // The oauth_signature parameter itself is left out of the signed set.
            var signed = query.Concat(oauth.Where(p => p.Key != "oauth_signature"));
            // The base URI is the path without its query string.
            Assert.Equal(Sign("GET", server.Url + "/1.1/search", signed, "kd24iq12o263ja94", "pfkkdhi9sl3r4s00"), oauth["oauth_signature"]);
            Assert.Single(tracker.Logs);
        }
    }
}
