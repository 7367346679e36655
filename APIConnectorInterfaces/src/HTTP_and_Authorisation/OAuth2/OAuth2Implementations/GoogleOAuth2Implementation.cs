/*
 * Implements Google's OAuth 2 authorization-code flow with offline access. GetOAuthInfo builds the
 * consent URL; ConvertCodeToToken exchanges the returned code and looks up the user's id and
 * email; RefreshAccessToken later trades the stored refresh token for access tokens. Each outbound
 * call is timed from its start and reported to the usage tracker only after it returns without
 * throwing. GetAuthCheckTable and CheckAuthTable form a pair: the first turns a refresh attempt
 * into a one-row status table, the second throws unless that table reports success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations
{
    public class GoogleOAuth2Implementation : IOAuth2ImplementationRefreshToken
    {
        public static string OAUTH_REVOKE_URL = "https://security.google.com/settings/security/permissions";
        private static readonly string oAuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        private static readonly string oAuthTokenUrl = "https://www.googleapis.com/oauth2/v4/token";
        private static readonly string oAuthUserInfoUrl = "https://www.googleapis.com/oauth2/v2/userinfo?alt=json";

        private readonly IAPIUsageTracker _tracker;
        /// <summary>
        /// Out-of-band redirect; any other redirect URL counts as custom.
        /// </summary>
        private static readonly string _defaultRedirectUrl = "urn:ietf:wg:oauth:2.0:oob";

        private string _clientId;
        private string _clientSecret;

        private readonly string _redirectUrl = _defaultRedirectUrl;
            
        private readonly string _scope;

        /// <summary>
        /// The field initializer is always overwritten by the constructor, so this depends only on
        /// the redirectUrl argument.
        /// </summary>
        public bool IsCustomRedirectUrl => _redirectUrl != _defaultRedirectUrl;

        /// <summary>
        /// Replaces credentials after construction; later URL building, code exchange and refresh
        /// use the new values.
        /// </summary>
        public void ResetClientIdAndSecret(string id, string secret)
        {
            _clientId = id;
            _clientSecret = secret;
        }

        public GoogleOAuth2Implementation(string clientId,
            string clientSecret, 
            string redirectUrl, 
            string scope,
            IAPIUsageTracker tracker,
            bool assertScopeContainsEmail = true)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;                
            _redirectUrl = redirectUrl;
            _scope = scope;
            _tracker = tracker;
        }

        void TrackAPICall(DateTime start , string operationName)
        {
            _tracker.TrackAPICall(start,TrackingInfo.Operation(operationName));
        }




        public OAuth2MetaData GetMetaData()
        {
            return new OAuth2MetaData
            {
                ClientID = _clientId,
                PreventEmbeddingTokenInRequestUrl = PreventEmbeddingTokenInRequestUrl,
                RedirectURL = _redirectUrl,
                Scope = _scope,
                UsesRefreshToken = this != null
            };
        }

        /// <summary>
        /// Endpoints this flow contacts; a custom redirect URL is listed too, the out-of-band one
        /// is not.
        /// </summary>
        public List<string> GetOAuthUrls()
        {
            List<string> a = new List<string> { oAuthUrl, oAuthTokenUrl, oAuthUserInfoUrl};
            if (IsCustomRedirectUrl)
            {
                a.Add(_redirectUrl);
            }
            return a;
        }

        public OAuth2LoginScreenInfo GetOAuthInfo(bool usePopup, string state)
        {
            // access_type=offline together with prompt=consent asks Google to issue a refresh
            // token, which ConvertCodeToToken requires.
            string url = oAuthUrl + "?response_type=code&client_id=" + _clientId + "&scope=" + _scope + "&prompt=consent&redirect_uri=" + _redirectUrl + "&state=" + state+ "&access_type=offline";
            return new OAuth2LoginScreenInfo(usePopup,url);
        }

        /// <summary>
        /// Property names match the token endpoint's JSON member names so the JSON helper can map
        /// them.
        /// </summary>
        class GoogleOAuthToken
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public int expires_in { get; set; }
            public string refresh_token { get; set; }
            public string id_token { get; set; }
        }

        class UserJSON
        {
            public string email { get; set; }
            public string id { get; set; }
        }

        /// <summary>
        /// Calls the userinfo endpoint with a Bearer header; any failure, parsing included, is
        /// rethrown as APIConnectorException with the original as inner exception.
        /// </summary>
        private UserJSON getUser(string access_token)
        {
            try
            {
                DateTime start = DateTime.Now;
                string findUserUrl = oAuthUserInfoUrl;
                string json = Helpers.Web.HttpWebRequestGet
                    (findUserUrl, null, wr => { wr.Headers.Add("Authorization", "Bearer " + access_token); });
                TrackAPICall(start,"UserIdLookup");
                var u = Helpers.Json.FromJson<UserJSON>(json);
                return u;
            }
            catch (Exception ex)
            {
                throw new APIConnectorException("Could not get user ID during authentication flow.", this,ex);
            }
        }

        /// <summary>
        /// State can be checked only when the redirect returns to a custom URL.
        /// </summary>
        public bool SupportsStateVerification => IsCustomRedirectUrl;

        public bool HasTokenInRedirect => false;

        /// <summary>
        /// Throws APIConnectorException when no refresh_token comes back. The returned token
        /// carries the refresh token, user id, raw response and, when an email is known, a display
        /// line; the access token serves only the user lookup and is not stored.
        /// </summary>
        public OAuth2Token ConvertCodeToToken(string code)
        {
            var parameters = GetGoogleOAuthParameters(code, _redirectUrl, _clientId, _clientSecret);

            DateTime s = DateTime.Now;
            var tokenResponse = Helpers.Web.HttpWebRequestPost(oAuthTokenUrl, parameters, "application/x-www-form-urlencoded",
                "application/x-www-form-urlencoded");

            TrackAPICall(s,"ConvertCodeToToken");

            var token = Helpers.Json.FromJson<GoogleOAuthToken>(tokenResponse);

            if (string.IsNullOrEmpty(token.refresh_token))
            {
                throw new APIConnectorException("No refresh_token returned during Google authentication.", this);
            }

            UserJSON u = getUser(token.access_token);

            OAuth2Token tok = new OAuth2Token();
            tok.AssociatedResponse = tokenResponse;
            tok.user_id = u.id;
            tok.refresh_token = token.refresh_token;

            if (!string.IsNullOrEmpty(u.email))
            {
                tok.ExtraInfoForUI = "User: " + u.email;
            }

            return tok;
        }

        public string[] GetSensitiveUrlParams()
        {
            return new[]{"access_token", "refresh_token", "client_secret"};
        }

        /// <summary>
        /// E.g.
        /// code=C&amp;client_id=I&amp;client_secret=S&amp;redirect_uri=R&amp;grant_type=authorization_code,
        /// each value appended exactly as given.
        /// </summary>
        public static string GetGoogleOAuthParameters(string code, string redirectUri, string clientId, string clientSecret)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("code=" + code);
            sb.Append("&client_id=" + clientId);
            sb.Append("&client_secret=" + clientSecret);
            sb.Append("&redirect_uri=" + redirectUri);
            sb.Append("&grant_type=authorization_code");
            return sb.ToString();
        }

        /// <summary>
        /// Maps access token, refresh token and expires_in from the response; user id and extra
        /// info stay unset.
        /// </summary>
        public OAuth2Token RefreshAccessToken(string refresh_token)
        {
            string parameters = $"client_id={_clientId}&client_secret={_clientSecret}&refresh_token={refresh_token}&grant_type=refresh_token";
            var s = DateTime.Now;
            var tokenResponse = Helpers.Web.HttpWebRequestPost(oAuthTokenUrl, parameters, "application/x-www-form-urlencoded");
            TrackAPICall(s,"RefreshAccessToken");
            GoogleOAuthToken token = Helpers.Json.FromJson<GoogleOAuthToken>(tokenResponse);            
            return new OAuth2Token()
            {
                access_token = token.access_token,
                refresh_token = token.refresh_token,
                expires_in_seconds = token.expires_in
            };
        }

        /// <summary>
        /// Stored callback; OnOAuthFlowFinished invokes it when set and does nothing otherwise.
        /// </summary>
        private Action _OnOAuthFlowFinished;

        public void SetOnOAuthFlowFinishedHandler(Action a)
        {
            _OnOAuthFlowFinished = a;
        }


        public void OnOAuthFlowFinished()
        {
            _OnOAuthFlowFinished?.Invoke();
        }
        public void OnOAuthFlowStarting()
        {
        }

        public bool PreventEmbeddingTokenInRequestUrl => false;

        /// <summary>
        /// Validates a table from GetAuthCheckTable: anything but exactly one row throws, and a row
        /// whose authenticated value is not the string "true" throws with that row's error_message.
        /// </summary>
        public static readonly Action<DataTable> CheckAuthTable = (DataTable dt) =>
        {
            if (dt.Rows.Count != 1)
            {
                throw new ConnectionException($"Result table should contain single row but contains {dt.Rows.Count} rows.");
            }

            if (dt.Rows[0]["authenticated"].ToString() != "true")
            {
                throw new ConnectionException(dt.Rows[0]["error_message"].ToString());
            }
        };

        /// <summary>
        /// Rows added below supply values in this column order: status string, message, elapsed
        /// milliseconds.
        /// </summary>
        public static readonly TableSchema CanAuthTableSchema = new TableSchema(new[]
            {
                new TableColumn("authenticated"),
                new TableColumn("error_message"),
                new TableColumn("response_time_ms",eDataType.Integer)
            }, eSchemaErrorMode.SingleRowWithStatusColum, eSchemaColumnMode.ColumnsFixed);
            
        /// <summary>
        /// Tests a refresh token by performing a real refresh and records the outcome as one row;
        /// failures become "false" rows instead of exceptions.
        /// </summary>
        public DataTable GetAuthCheckTable(string refreshToken, IDataHelper dh, ILogger logger)
        {
            using (var t = CanAuthTableSchema.CreateDataTable())
            {
                if (string.IsNullOrEmpty(refreshToken))
                {
                    // No network call is made, so elapsed time is 0.
                    t.Rows.Add("false", "No refresh_token found.", 0);
                }
                else
                {
                    // The stopwatch covers only the refresh call and is stopped on every path
                    // before a row is added.
                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    try
                    {
                        var at = RefreshAccessToken(refreshToken).access_token;

                        sw.Stop();

                        if (!string.IsNullOrEmpty(at))
                        {
                            t.Rows.Add("true", "NA", sw.ElapsedMilliseconds);
                        }
                        else
                        {
                            logger.Error(this, null, "Can't retrieve token for refresh_token");
                            t.Rows.Add("false", "Can't retrieve token for refresh_token", sw.ElapsedMilliseconds);
                        }
                    }
                    catch (WebException ex)
                    {

                        sw.Stop();

                        // When no details can be extracted, the else branch logs and records the
                        // exception's own message.
                        var details = WebExceptionDetails.FindAndParseWebException(ex);

                        if (details != null)
                        {
                            string responseBody = details.ResponseBody;

                            logger.Error(this, ex, details.GetAsSummaryString(", ", false));

                            // Message choice: with no body the WebException message, with a
                            // non-JSON body a copy capped via EXT_CapLength, otherwise the JSON
                            // body in full.
                            if (string.IsNullOrEmpty(responseBody))
                            {
                                t.Rows.Add("false", details.WebException.Message, sw.ElapsedMilliseconds);
                            }
                            else if (!Helpers.Json.IsJson(responseBody))
                            {
                                logger.Error(this, ex, "JSON was expected but received "+responseBody.EXT_CapLength(200,"..."));

                                t.Rows.Add("false",
                                    "JSON response expected but receieved: "+responseBody.EXT_CapLength(200,"...")+".",
                                    sw.ElapsedMilliseconds);
                            }
                            else
                            {
                                t.Rows.Add("false", responseBody, sw.ElapsedMilliseconds);
                            }
                        }
                        else
                        {
                            logger.Error(this, ex, ex.Message);
                            t.Rows.Add("false", ex.Message, sw.ElapsedMilliseconds);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other exception is recorded with its message but, unlike the web
                        // branches, not logged.
                        sw.Stop();
                        t.Rows.Add("false", e.Message, sw.ElapsedMilliseconds);
                    }
                }

                return t;
            }

        }
    }
}
