using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Xml;

namespace SugarCRMConnector
{
    public class SugarCRMAPI
    {
        private readonly IHttpHelper _httpHelper;
        private readonly IAPIUsageTracker _tracker;
        private readonly string _baseUrl;
        private readonly string _apiUrl;
        private readonly IDataHelper _dataHelper;
        private readonly IOAuth2AccessTokenCachingService _tokenCacher;

        private readonly string _apiVersion = "v11";

        public readonly ILogger Logger;
        private string _userName;
        private string _pwd;
        private string _platform;

        public SugarCRMAPI(IDataHelper dataHelper, IHttpHelper httpHelper, IAPIUsageTracker tracker, ILogger logger, string baseUrl, IOAuth2AccessTokenCachingService tokenCacher)
        {
            _dataHelper = dataHelper;
            _httpHelper = httpHelper;
            _tracker = tracker;
            _tokenCacher = tokenCacher;
            Logger = logger;

            httpHelper.ConfigureRequest += delegate (object _, HttpHelperBeforeRequestEventArgs req)
            {
                // Requests made without a token in State get neither the JSON content type nor the
                // OAuth-Token header.
                if (req.State == null) { return; }
                req.WebRequest.ContentType = "application/json";
                req.WebRequest.Headers["OAuth-Token"] = req.State.ToString();
            };

            if (!baseUrl.EndsWith("/")) { baseUrl = baseUrl + "/"; }
            _baseUrl = baseUrl;
            _apiUrl = baseUrl + "rest/" + _apiVersion;
        }

        /// <summary>
        /// Sets required access data
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="pwd"></param>
        /// <param name="platform"></param>
        public void SetCreds(string userName, string pwd, string platform)
        {
            _userName = userName;
            _pwd = pwd;
            _platform = platform;
        }

        public void ListModule(string name, Func<List<XmlNode>, bool> xmlNodeListFunc, string orderBy, int? maxNum, string xPath, string tableName)
        {
            var urlFriendlyQuestionMarkSeparator = name.Contains("?") ? "&" : "?";
            // The {0} placeholder is filled with the offset on each page by string.Format. Any
            // brace in name would make that format call throw.
            var url = name + urlFriendlyQuestionMarkSeparator + "offset={0}";

            int sugarMaxNumPerPage = 100, 
                desiredMaxNum = maxNum ?? Int32.MaxValue,
                offset = 0, 
                page = 1,
                currentDesiredResultSetCount = 0;
            var dupeTrack = new DuplicateXmlNodeTracker("id");

            // The page size is never larger than the wanted total. For example, maxNum 25 requests
            // max_num=25 rather than 100.
            if (maxNum != null && maxNum < sugarMaxNumPerPage) { sugarMaxNumPerPage = maxNum.Value; }
            url += string.Format("&max_num={0}", sugarMaxNumPerPage); // test: sets page size
            if (!string.IsNullOrEmpty(orderBy)) { url += "&order_by=" + Web.UrlEncode(orderBy); }
            
            while (true)
            {
                try
                {
                    var theURL = string.Format(url, offset);
                    var drillInfo = TrackingInfo.TableAndPage(tableName, page);
                    var resp = MakeRequest(theURL, drillInfo).ReadString();
                    // Use the standard document name of "DATA".
                    var doc = this._dataHelper.ConvertJsonToXml(resp, key => string.IsNullOrEmpty(key) ? "_blank_" : key, "DATA");

                    if (xmlNodeListFunc != null)
                    {
                        var list = new List<XmlNode>();
                        if (string.IsNullOrEmpty(xPath)) { xPath = "DATA/records"; }
                        var results = doc.SafeSelectNodes(xPath);
                        // An empty result is an error only for a custom XPath. The default records
                        // path may legitimately return no rows.
                        if(results.Count == 0 && xPath != "DATA/records") { throw new APIConnectorException("No results returned, invalid XPath", this); }
                        // only return up to the number of nodes that are required, even if the set is bigger
                        foreach (XmlNode node in results)
                        {
                            // If its not a record, add all the data.
                            if (xPath != "DATA/records") {
                                // Nodes from a custom XPath are neither de-duplicated nor counted
                                // by the tracker. Only this local counter limits them, and the
                                // break leaves just the node loop.
                                list.Add(node);
                                currentDesiredResultSetCount++;
                                if (currentDesiredResultSetCount < desiredMaxNum) {
                                    continue;
                                } else {
                                    break;
                                }
                            }

                            // Track returns true for an id already seen, so each id is added only
                            // once across all pages.
                            if (!dupeTrack.Track(node)) { //avoid duplicate rows getting into the data set!
                                list.Add(node);
                                if (dupeTrack.UniqueCount >= desiredMaxNum) { break; }
                            }
                        }

                        // The callback returning true stops paging after this page, even if the
                        // service offers more.
                        if (xmlNodeListFunc(list)) { break; }
                    }
                    var nextOffset = doc.SelectSingleNode("DATA/next_offset").EXT_ParseInnerTextAsInt();
                    // Paging continues only while next_offset is present, non-negative, different
                    // from the current offset, and fewer unique records than wanted have been
                    // collected. Any other case ends the loop.
                    if (nextOffset.HasValue && offset != nextOffset.Value && nextOffset.Value > -1 && dupeTrack.UniqueCount < desiredMaxNum) //next offset set to same as current/-1 when no more records
                    {
                        offset = nextOffset.Value;
                    }
                    else { break; }
                    // This is reached only after the offset has moved. UniqueCount stays 0 when a
                    // custom XPath is used, so paging then stops once next_offset reaches the
                    // wanted count.
                    if (dupeTrack.UniqueCount == 0 && nextOffset >= desiredMaxNum) { break; }
                }
                catch (Exception ex)
                {
                    // Failures from the request, the conversion and the callback are all wrapped
                    // here with the page number and table name.
                    throw new APIConnectorException(string.Format("There was an error processing page {0} of {1} ({2}).", page, tableName, ex.Message), this, ex);
                }
                page++;
            }

            // Duplicates have already been dropped from the results; the warning only records how
            // many were seen.
            if (dupeTrack.DuplicateCount > 0)
            {
                Logger.Warn(this, string.Format("{0} duplicates found in {1} - these should have been removed in the results set.", dupeTrack.DuplicateCount, name));
            }
        }

        public string Ping()
        {
            string opName = @"/ping";
            return MakeRequest(opName, TrackingInfo.Operation(opName)).ReadString();
        }

        public IHttpHelperBasicResponse MakeRequest(string method, TrackingInfo trackingInfo)
        {
            try
            {
                var token = AuthIfNecessary();
                // Callers may pass "ping" or "/ping"; both produce the same path under the API
                // URL.
                if (!method.StartsWith("/")) { method = "/" + method; }
                var requestStarted = DateTime.Now;
                var r = _httpHelper.MakeRequest(eHTTPMethod.GET, _apiUrl + method, null, token);
                // Only a call that completes without throwing is tracked. A failed first attempt
                // leaves no usage record.
                _tracker.TrackAPICall(requestStarted, trackingInfo.AddAttempt("Attempt 1"));
                return r;
            }
            catch (Exception ex)
            {
                var webEx = WebExceptionDetails.FindAndParseWebException(ex);
                if (webEx != null)
                {
                    // A 401 gets one retry with a freshly requested token, which also overwrites
                    // the cached one. If the retry fails, that exception leaves the method
                    // unwrapped.
                    if (webEx.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        //back-off and try again
                        Logger.Trace(this, string.Format("Error on first attempt to request {0}, will attempt to re-authenticate and retry. Exception: {1}", method, ex));
                        var token = Auth(false);
                        var requestStarted = DateTime.Now;
                        var r = _httpHelper.MakeRequest(eHTTPMethod.GET, _apiUrl + method, null, token);
                        _tracker.TrackAPICall(requestStarted, trackingInfo.AddAttempt("Attempt 2"));
                        return r;
                    }
                    // Other HTTP failures report only the status code; the original exception is
                    // kept as the inner exception.
                    throw new APIConnectorException(string.Format("There was an error making a request ({0}).", webEx.HttpStatusCode), this, ex);
                }
                throw new APIConnectorException("There was an error making a request (" + ex.Message + ").", this, ex);
            }
        }

        /// <summary>
        /// Requests the export of a module. The response is not processed and null is returned.
        /// </summary>
        public DataTable ExportCSV(string moduleName)
        {
            var opName = String.Format(@"{0}/export", moduleName);
            MakeRequest(opName, TrackingInfo.Operation(opName));
            // The export is only triggered; the response is discarded and callers always receive
            // null.
            return null;
        }

        /// <summary>
        /// Gets the cache key to use for the access token
        /// </summary>
        /// <returns></returns>
        private string GetTokenCacheKey()
        {
            // Every credential (the password only as a hash) and the base URL are part of the key,
            // so changing any of them misses the cache and forces a new sign-in.
            return this._userName + "_" + Util.Sha1HashNotSecure(this._pwd) + "_" + this._platform + "_" + this._baseUrl;
        }

        /// <summary>
        /// Gets called on every API request to check if the authentication token is still valid.  If not, 
        /// it will request a new one and store it in the cache.
        /// </summary>
        /// <param name="forceAuth">Set to true to force an auth request</param>
        /// <returns></returns>
        public string AuthIfNecessary(bool forceAuth = false)
        {
            if (forceAuth)
            {
                return Auth(false);
            }

            CachedOAuth2AccessToken authObj = null;

            try
            {
                // A failure to read the cache is treated the same as an empty cache.
                authObj = this._tokenCacher.Get(this.GetTokenCacheKey());
            } 
            catch (Exception ex)
            {
                // Can't get the access token, log it and continue.
                this.Logger.Warn(this, ex, "Could not get access token!");
            }

            // If we don't have a cached token, auth.
            if (authObj == null)
            {
                return this.Auth(false);
            }

            // If the access token has expired, reauth.
            if (!authObj.Expires.HasValue)
            {
                // A cached entry with no expiry is an error rather than a trigger to sign in
                // again.
                throw new APIConnectorException("Cached token for SugarCRM had null expiry.", this);
            }

            // Expires already includes the 60-second margin set in SugarCRMAuthResp.
            if (DateTime.Now > authObj.Expires.Value)
            {
                return this.Auth(false);
            }

            return authObj.AccessToken;
        }

        /// <summary>
        /// Gets an auth token.  It's basically the same as a password at this point and should be treated with the same
        /// level of care.
        /// </summary>
        /// <returns>A new auth token.</returns>
        public string Auth(bool isCanAuthenticateTableCall)
        {
            // Credentials are escaped only for backslash and quote before being placed in the JSON
            // string. A null value becomes an empty string inside the quotes.
            var authData = "{\"grant_type\" : \"password\",\"username\" : \"" + JsonEscape(_userName) + "\",\"password\" : \"" + JsonEscape(_pwd) + "\",\"client_id\" : \"sugar\",\"client_secret\" : \"\",\"platform\": \"" + JsonEscape(_platform) + "\"}";
            // The CanAuthenticate table tag lets credential checks be counted apart from ordinary
            // sign-ins.
            var drillInfo = isCanAuthenticateTableCall ? TrackingInfo.Table("CanAuthenticate") : TrackingInfo.Operation("Authenticate");

            /* example result 
            {
              "access_token": "<access_token>",
              "expires_in": 3600,
              "token_type": "bearer",
              "scope": "",
              "refresh_token": "<refresh_token>",
              "refresh_expires_in": 12900,
              "download_token": "<download_token>"...
            }*/

            var requestStart = DateTime.Now;
            string resp = _httpHelper.Post(_baseUrl + "rest/" + _apiVersion + "/oauth2/token", authData);
            _tracker.TrackAPICall(requestStart, drillInfo);
            SugarCRMAuthResp auth = Json.FromJson<SugarCRMAuthResp>(resp);

            // Cache the token for next time.
            try
            {
                // A failed save does not fail the sign-in; the token is still returned, and the
                // next call simply signs in again.
                this._tokenCacher.Save(this.GetTokenCacheKey(), new CachedOAuth2AccessToken {
                    AccessToken = auth.access_token,
                    Expires = auth.Expires,
                    Notes = "Created " + DateTime.Now.EXT_ToStringInvariant(APIConnectorInterfaces.CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING)
                });
            }
            catch(Exception ex)
            {
                // Can't save the access token, log it and continue.
                this.Logger.Warn(this, ex, "Could not save access token!");
            }

            Logger.Trace(this, string.Format("Authenticated at {0}, Expires {1}s", auth.AuthenticatedAt.EXT_ToStringInvariant(APIConnectorInterfaces.CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING), auth.Expires));
            return auth.access_token;
        }

        private static string JsonEscape(string value)
        {
            // Null is passed through unchanged so the concatenation in Auth still works.
            if (value == null) { return null; }
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }

    public class SugarCRMAuthResp
    {
        public string access_token;
        public int expires_in;
        public string token_type;
        public string scope;
        public string refresh_token;
        public int refresh_expires_in;
        public string download_token;
        public readonly DateTime AuthenticatedAt;

        public SugarCRMAuthResp()
        {
            this.AuthenticatedAt = DateTime.Now;
        }

        /// <summary>
        /// Expiry is set 60 seconds early so a token is replaced before the service rejects it. For
        /// example, expires_in 3600 gives AuthenticatedAt plus 3540 seconds. AuthenticatedAt is
        /// taken when the object is constructed during deserialisation, so the response is already
        /// in hand.
        /// </summary>
        public DateTime Expires { get { return this.AuthenticatedAt.AddSeconds(this.expires_in - 60); } }
    }
}
