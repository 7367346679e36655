/*
 * Handles table requests for the connector. onRequestTable copies the parameter values into an
 * Inputs snapshot, checks for an OAuth token where the table declares one, then switches on the
 * table name to a writer. Writers call the API through _httpAPI, convert JSON to XML under a DATA
 * root, and build rows with selector lists. They report progress and stop on cancel. A schema-only
 * table is written when nothing returns or a rate limit is ignored. The file also supplies links,
 * permissions, id validation, raw custom requests, and the direct-message and timeline pagers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Diagnostics.CodeAnalysis;

namespace TwitterConnector
{
    public partial class TwitterConnector : APIConnectorBase
    {
        private readonly IList<string> tablesWhichRemoveUserIdIfUserNameSpecified = new List<string>();

        #region Tables

        /// <summary>
        /// The CanAuthenticate table always receives a single row: whether authentication
        /// succeeded, an error message, and the round-trip time in milliseconds.
        /// </summary>
        private readonly TableSchema schemaCanAuthenticate = new TableSchema(new TableColumn[] {
            new TableColumn("authenticated", eDataType.Bool),
            new TableColumn("error_message", eDataType.String),
            new TableColumn("response_time_ms", eDataType.Int)
        });

        #endregion
        public TwitterConnector()
        {
        }

        /// <summary>
        /// A per-request snapshot of parameter values. Writers read this snapshot rather than the
        /// parameters, so their values cannot change partway through a request.
        /// </summary>
        internal class Inputs
        {
            public string token = "";
            public string tokenSecret = "";
            public string searchTerm = "";
            public string userName = "";
            public string tweetId = "";
            public string userNames = "";
            public string userIds = "";
            public string userId = "";
            public string urlPartAfterRootUrl = "";
            public int maxCacheAgeInHours = -1;
            public string since_id = null;
            public string max_id = null;

            public int maxNumSearchPages = -1;

            public int maxNumUserTimelinePages = 16;

            public string geocode = "";
            public string lang = "";
            public string cursor = string.Empty;

            /// <summary>
            /// Stays null unless a request stamp is supplied. The id loaders store their info
            /// tables only when it is set.
            /// </summary>
            public string stamp = null;

            /// <summary>
            /// A null value makes processDirectMessages fall back to 750 messages.
            /// </summary>
            public int? maxResults = null;

            public string message = null;

            public string woeid = null;

            public double? lon = null;

            public double? lat = null;

            public bool ignoreRateLimitErrors = false;
        }

        #region APIConnectorBase methods

        /// <summary>
        /// Override should check the <see cref="RequestPackage.TableName"/> to decide which table is being
        /// requested and then process the request appropriately, writing any tabular outputs back
        /// to the <see cref="RequestPackage.Provider"/> as a DataSet, as a DataTable or by calling
        /// multiple times see: <see cref="IDataInserter.Write(DataSet)"/> and <see cref="IDataInserter.Write(DataTable)"/>.
        /// <para>
        /// For non tabular responses <see cref="IDataInserter.WriteRawXml"/>, <see cref="IDataInserter.WriteRawJson"/>
        /// or <see cref="IDataInserter.WriteRawBinary"/>. Do not cast the r object, it cannot be cast to these types
        /// It may be cast to type <see cref="IDataProvider"/>, cast that to type IDataInserter or its base type
        /// <see cref="IBaseDataInterface"/> to call these methods.     
        /// </para>
        /// </summary>
        /// <param name="r"></param>
        protected override void onRequestTable(RequestPackage r)
        {
            //This will throw exceptions that should propagate up allowing the consumer to display
            //an error in the cell. E.g. if a parameter is missing.
            Inputs i = new Inputs();
            // All values are copied inside the callback given to the table set's thread-safe
            // validation. The three .Value calls need the cache-age and page-count parameters to
            // hold integers, and throw otherwise.
            this.tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.token = pOauthToken.Token;
                i.tokenSecret = pOauthToken.TokenSecret;
                i.userName = pUserScreenName.CurrentValue;
                i.userNames = pUserScreenNames.CurrentValue;
                i.userIds = pUserIds.CurrentValue;
                i.userId = pUserId.CurrentValue;
                i.tweetId = pTweetIds.CurrentValue;
                i.maxCacheAgeInHours = pMaxCacheAgeInHours.CurrentValueAsInt().Value;
                i.searchTerm = pSearchTerm.CurrentValue;
                i.since_id = pSinceId.CurrentValue;
                i.max_id = pMaxId.CurrentValue;
                i.urlPartAfterRootUrl = pCustomRequest.CurrentValue;
                i.maxNumSearchPages = pMaxNumberOfSearchPages.CurrentValueAsInt().Value;
                i.maxNumUserTimelinePages = pMaxNumUserTimelinePages.CurrentValueAsInt().Value;

                i.lang = pLang.CurrentValue;
                i.geocode = pGeoCode.CurrentValue;
                i.cursor = pCursor.CurrentValue;
                i.stamp = pRequestStamp.CurrentValue;
                i.maxResults = pMaxResults.CurrentValueAsInt();

                i.lon = pLong.CurrentValueAsDouble();
                i.lat = pLat.CurrentValueAsDouble();
                i.woeid = pWOEID.CurrentValue;
                i.ignoreRateLimitErrors = pIgnoreRateLimitErrors.CurrentValueAsBool();
            });

            // Checks for user authentication
            bool userAuthenticated = !string.IsNullOrEmpty(i.token)
                && !string.IsNullOrEmpty(i.tokenSecret);

            // The token check applies only to tables that declare the token parameter; other
            // tables run without one.
            if (!userAuthenticated
                && tableSet.ContainsTableAndParameter(r.TableName, pOauthToken))
            {
                this.HostServices.AttemptToShowUserBalloon(this.Name + " not authenticated.");

                // Cannot have 'CanAuthenticate' table without table error
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate"))
                {
                    throw new APIConnectorException("No token or tokenSecret found for " + Name, this);
                }
            }

            // Returns the default unless the request is a preview inside Sense while running
            // integrated there. In that case it returns SENSE_PREVIEW_ROW_LIMIT; for example, a
            // default of 200 is replaced by that limit.
            int EvaluateSensePreview(int defaultValue)
            {
                return !HostServices.Environment.IsRunningIntegratedInSense
                || r.Environment != APIConnectorInterfaces.Tables_and_Data.eEnvironment.PreviewInSense
                ? defaultValue : APIConnectorInterfaces.CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            }

            // A new dictionary is built for each request, so the keys processTimeLine adds to it
            // do not leak into later requests.
            var countDict = new Dictionary<string, string> { { "count", EvaluateSensePreview(200).ToString() } };    // Increase data returned per page from API

            switch (r.TableName)
            {
                // Never fails on a bad token; every outcome becomes a row.
                case "CanAuthenticate":
                    using (var dummy = schemaCanAuthenticate.CreateDataTable())
                    {
                        if (!userAuthenticated)
                        {
                            dummy.Rows.Add(false, "No token or tokenSecret found.", 0);
                        }
                        else
                        {
                            // The elapsed time covers only the verify_credentials call and is
                            // recorded on both success and failure.
                            var sw = Stopwatch.StartNew();
                            try
                            {
                                _httpAPI.EXT_GET(ROOT_URL + "/account/verify_credentials.json", i, TrackingInfo.Table(r.TableName));
                                sw.Stop();
                                dummy.Rows.Add(true, "NA", sw.ElapsedMilliseconds);
                            }
                            catch (Exception e)
                            {
                                sw.Stop();
                                // A summary of the web exception is preferred when one can be
                                // found; otherwise the plain exception message is used.
                                var wex = WebExceptionDetails.FindAndParseWebException(e);

                                if (wex == null)
                                {
                                    dummy.Rows.Add(false, e.Message, sw.ElapsedMilliseconds);
                                }
                                else
                                {
                                    dummy.Rows.Add(false, wex.GetAsSummaryString(), sw.ElapsedMilliseconds);
                                }
                            }
                        }

                        r.WriteSingle(dummy);
                    }
                    break;
                case "Search":     
                    writeSearchTable(r, i, SELS_Search_Simple, EvaluateSensePreview(100));
                    return;
                case "SearchAdvanced":     
                    writeSearchTable(r, i, SELS_Search_Advanced, EvaluateSensePreview(100));
                    return;
                case "UserSearch":
                    writeUserSearchTable(r, i);
                    return;
                case "RateLimit":
                    writeRateLimit(r, i);
                    return;
                // The screen name is optional, and 800 sets only the progress maximum, not a cap
                // on results.
                case "Favorites":
                    string rootFavUrl = ROOT_URL + "/favorites/list.json";
                    var favParams = new Dictionary<string, string>();
                    if (!string.IsNullOrWhiteSpace(i.userName))
                    {
                        favParams.Add("screen_name", i.userName);
                    }
                    favParams.Add("count", EvaluateSensePreview(200).ToString());
                    processTimeLine(r, r.TableName, rootFavUrl, favParams, 800, i, SELS_Favs);
                    return;
                case "TweetLookup":
                    writeTweetLookupTable(r, i);
                    return;
                case "Followers":
                    writeFollowersOrFollowing(r, i, true);
                    return;
                case "Following":
                    writeFollowersOrFollowing(r, i, false);
                    return;
                // These const names serve both as table names and as the keys the info tables are
                // stored under.
                case TABLE_FollowerIds:
                    writeFriendsFollowerFriendIds(r, i, true);
                    return;
                case TABLE_FriendIds:
                    writeFriendsFollowerFriendIds(r, i, false);
                    return;
                // Serves the info table stored under i.stamp by an earlier FollowerIds load.
                case TABLE_Post_FollowerIds_Info:
                    this._postResponseTables.WriteTable(r, i.stamp, TABLE_Post_FollowerIds_Info);
                    return;
                case TABLE_Post_FriendIds_Info:
                    this._postResponseTables.WriteTable(r, i.stamp, TABLE_Post_FriendIds_Info);
                    return;
                case TABLE_UserLookup:
                    writeUserLookupTable(r, i, i.userNames, false);
                    return;
                case TABLE_UserLookupById:
                    writeUserLookupTable(r, i, i.userIds, true);
                    return;
                case TABLE_Post_UserLookup_Info:
                    this._postResponseTables.WriteTable(r, i.stamp, TABLE_Post_UserLookup_Info);
                    return;
                case TABLE_Post_UserLookupById_Info:
                    this._postResponseTables.WriteTable(r, i.stamp, TABLE_Post_UserLookupById_Info);
                    return;
                case "Mentions":
                    var mentionParams = new Dictionary<string, string>();
                    mentionParams.Add("include_entities", "true");
                    mentionParams.Add("count", EvaluateSensePreview(200).ToString());
                    processTimeLine(r, r.TableName, ROOT_URL + "/statuses/mentions_timeline.json", mentionParams, 800, i, SELS_Mentions);
                    return;
                case "UserTimeline":
                    writeUserTimelineTable(r, i, EvaluateSensePreview(200));
                    return;
                case "HomeTimeline":
                    processTimeLine(r, r.TableName, ROOT_URL + "/statuses/home_timeline.json", countDict, 800, i, SELS_HomeTimeline);
                    return;
                case "RetweetsOfMe":
                    // Passing null as the progress maximum makes the progress text show only a
                    // running count.
                    processTimeLine(r, r.TableName, ROOT_URL + "/statuses/retweets_of_me.json", countDict, null, i, SELS_RetweetsOfMe);
                    return;
                case "DirectMessages":
                    processDirectMessages(r, i);
                    return;
                case "TrendsNearLocation":
                    // Checked here because writeTrendsNearLocation uses .Value on both
                    // coordinates.
                    if (!i.lat.HasValue) { throw new APIConnectorException("No lat value supplied.", this); }
                    if (!i.lon.HasValue) { throw new APIConnectorException("No lon value supplied.", this); }
                    writeTrendsNearLocation(r, i);
                    return;
                case "TrendsForPlace":
                    writeTrendsForPlace(r, i);
                    return;
                case "LocationsWithTrends":
                    writeLocationsWithTrends(r, i);
                    return;
                case "CustomRequest":
                    customRequest(r, i);
                    return;
                default:
                    // Any table name not listed above is rejected.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }
        #endregion

        private readonly string rootDocLink = "https://developer.twitter.com/en/docs";

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
            => UsefulLink.Single("Twitter API Status", "https://api.twitterstat.us/", "");

        public override IEnumerable<UsefulLink> GetAPIDocs()
            => UsefulLink.Single("API Docs", rootDocLink ?? "", "");

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
            => new List<UsefulLink> {
                new UsefulLink("Terms of Use","https://developer.twitter.com/en/developer-terms","" ),
                new UsefulLink("Developer Agreement & Policy, Twitter Developer Agreement","https://developer.twitter.com/en/developer-terms/agreement-and-policy" ,"" ),
                new UsefulLink("Developer Agreement","https://developer.twitter.com/en/developer-terms/agreement","" ),
                new UsefulLink("Developer Policy","https://developer.twitter.com/en/developer-terms/policy","" )};
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
            => UsefulLink.Single("https://twitter.com/settings/applications");

        /// <summary>
        /// Allows the OAuth implementation's endpoints, plus a wildcard under the API root that
        /// covers every request this class builds from ROOT_URL.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList
                (_oauth1Implementation.GetRequiredHTTPEndpoints().ToArray())
                .AddIfNotPresent(ROOT_URL + "/*");
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Free;
        }

        public override string LefAttributeName { get { return "TWITTER"; } }

        /// <summary>
        /// Throws naming every entry that is not an unsigned integer, tied to the tweet id
        /// parameter's key.
        /// </summary>
        void ValidateTweetIds(string str)
        {

            var misses = GetNonIntegerValues(str);

            if (misses.Any())
            {
                throw new APIConnectorInvalidParameterException("The following IDs are not valid: " + string.Join(",", misses), pTweetIds.Key, this);
            }
        }

        /// <summary>
        /// Same check as ValidateTweetIds, but errors point at the user id list parameter.
        /// </summary>
        void ValidateUserIds(string str)
        {

            var misses = GetNonIntegerValues(str);

            if (misses.Any())
            {
                throw new APIConnectorInvalidParameterException("The following IDs are not valid: " + string.Join(",", misses), pUserIds.Key, this);
            }
        }

        /// <summary>
        /// Splits on commas, trims, and keeps the entries that fail ulong parsing. For "12,
        /// abc,-5," the result is ["abc","-5",""], because negatives and empty entries both fail.
        /// </summary>
        public static List<string> GetNonIntegerValues(string input)
        {
            return input.Split(',').Select(a => a.Trim()).Where(a => !ulong.TryParse(a, out ulong res)).ToList();
        }


        #region Custom Request

        /// <summary>
        /// Sends an arbitrary request under the API root and writes the response as raw XML rather
        /// than as a table.
        /// </summary>
        private void customRequest(RequestPackage r, Inputs i)
        {
            string response = "";

            if (i.urlPartAfterRootUrl.StartsWith(ROOT_URL, true, null))
            {
                i.urlPartAfterRootUrl = i.urlPartAfterRootUrl.Substring(ROOT_URL.Length, i.urlPartAfterRootUrl.Length - ROOT_URL.Length);
            }

            if (!i.urlPartAfterRootUrl.StartsWith("/"))
            {
                i.urlPartAfterRootUrl = "/" + i.urlPartAfterRootUrl;
            }

            var postParams = new Dictionary<string, string>();

            // POST is used only when the request's query parameters include a verb matching
            // "post", and it sends no body parameters; everything else is sent as GET.
            if (r.QueryParams != null && r.QueryParams["verb"].EXT_AreSameLetters("post"))
            {
                response = _httpAPI.EXT_POST(ROOT_URL + i.urlPartAfterRootUrl, postParams, i, TrackingInfo.Table(r.TableName));
            }
            else
            {
                response = _httpAPI.EXT_GET(ROOT_URL + i.urlPartAfterRootUrl, i, TrackingInfo.Table(r.TableName));
            }

            // Wrapping the response under a RawResponse key gives the XML a single root even when
            // the JSON is an array or a bare value.
            var xDoc = DataHelper.ConvertJsonToXmlV2("{RawResponse:" + response + "}", "DATA");
            r.WriteRawXml(xDoc.OuterXml);
        }

        #endregion

        #region Others

        /// <summary>
        /// Writes a table with the selector columns and no rows, so consumers still get the schema.
        /// </summary>
        public void WriteZeroRows(RequestPackage r, List<Selector> sels)
        {
            using (DataTable dt = DataHelper.CreateDataTable(sels, false))
            {
                r.Write(dt);
            }
        }

        #endregion

        /// <summary>
        /// Fetches one page of 50 direct-message events, starting from the given cursor when there
        /// is one. It returns null only for a rate limit that the flag says to ignore. Any other
        /// rate limit is logged and rethrown, and all other errors propagate unchanged.
        /// </summary>
        private string getDirectMessagesResultJSON(string currentCursor, Inputs i, int currentPage, string tableName)
        {
            var countDict = new Dictionary<string, string> { { "count", "50" } };

            if (!string.IsNullOrEmpty(currentCursor))
            {
                countDict.Add("cursor", currentCursor);
            }
            try
            {
                string url = ROOT_URL + "/direct_messages/events/list.json";
                return _httpAPI.EXT_GET(url, countDict, i, TrackingInfo.TablePageAndAttempt(tableName, currentPage, "Attempt 1"));
            }
            catch(Exception e)
            {
                var isRateLimitException = RateLimitError.IsRateLimitEx(e);
                if(isRateLimitException && i.ignoreRateLimitErrors)
                {
                    Logger.Warn(this, "Rate limited but " + pIgnoreRateLimitErrors.Key + " set to true so this will be silently ignored. Returning empty node set.");
                    return null;
                }
                else if (isRateLimitException)
                {
                    Logger.Error(this, e, $"{tableName} rate limited on page {currentPage}.");
                }

                throw;
            }
        }

        #region Direct Messages
        /// <summary>
        /// Pages through direct-message events by cursor until the requested count is reached, the
        /// cursor runs out, the load is cancelled, or 16 pages have been fetched. The page counter
        /// is checked at 0 through 15 and incremented before each call.
        /// </summary>
        private void processDirectMessages(RequestPackage r, Inputs i)
        {
            // Create table
            int totalTweetCount = 0;
            int currentPage = 0;
            string currentCursor = "";

            // At 50 per page, the default of 750 is reached on page 15. For example, with
            // maxResults 120 the pages contribute 50, 50 and then 20.
            int numResultsToProcess = i.maxResults ?? 750;

            while (currentPage <= 15)
            {
                currentPage++;

                string resImediateJSON = getDirectMessagesResultJSON(currentCursor, i, currentPage, r.TableName);

                // An ignored rate limit writes an empty table and stops; pages written earlier
                // stay written.
                if(resImediateJSON == null)
                {
                    WriteZeroRows(r, SELS_DMs);
                    return;
                }

                // *NOTE* - assume max request size
                XmlDocument xdoc = DataHelper.ConvertJsonToXml("{DATA: " + resImediateJSON + " }", null, "DATA");

                // Extract data into simple rows
                IList<XmlNode> nodes = xdoc.SafeSelectNodes("DATA/DATA/events");

                if (nodes.Count == 0)
                {
                    WriteZeroRows(r, SELS_DMs);
                    return;
                }

                int thisPageCount = 0;
                var myNodes = new List<XmlNode>();
                foreach (XmlNode n in nodes)
                {
                    // The cap can cut a page short. With maxResults 0, the first check fails
                    // immediately, nothing is collected, and the loop ends without writing.
                    if (totalTweetCount >= numResultsToProcess) break;
                    myNodes.Add(n);
                    totalTweetCount++;
                    thisPageCount++;
                }

                if (thisPageCount == 0)
                    break;

                using (var dt = DataHelper.ConvertToDataTable(myNodes, SELS_DMs, null))
                {
                    r.Write(dt);
                }

                string msg = $"Retrieved {totalTweetCount} Direct Messages";
                r.Progress.Set(numResultsToProcess, totalTweetCount, msg);

                if (r.Progress.Cancelled || totalTweetCount >= numResultsToProcess)
                    break;

                // Move to end
                currentCursor = xdoc.SelectSingleNode("DATA/DATA/next_cursor")?.InnerText;
                if (string.IsNullOrEmpty(currentCursor))
                    break;

            }
        }

        #endregion
        #region Home Table (Timeline?)

        /// <summary>
        /// Pages back through a tweet timeline with max_id. After each page, max_id is set one
        /// below the page's lowest id, so the next request returns older tweets. New rows are
        /// written per page, and progress is reported. The loop stops on an empty page, on cancel,
        /// on an API-call cap, or when a page reaches since_id. queryParams must not already hold
        /// since_id, max_id or tweet_mode, because Dictionary.Add throws on duplicate keys.
        /// </summary>
        private void processTimeLine(RequestPackage r, string tblName, string rootUrl, IDictionary<string, string> queryParams, int? maxNumResultsForProgress, Inputs i, List<Selector> sels, int? maxNumAPICalls = null, IRetryWebRequestStrategy retry = null)
        {
            string root = rootUrl;

            if (!string.IsNullOrWhiteSpace(i.since_id))
            {
                queryParams.Add("since_id", i.since_id);
            }
            if (!string.IsNullOrWhiteSpace(i.max_id))
            {
                queryParams.Add("max_id", i.max_id);
            }
            queryParams.Add("tweet_mode", "extended");

            int noApiCalls = 0;

            int resultsProcessedSoFar = 0;
            int page = 1;

            // Fetches one page and counts each attempt in noApiCalls, including failed ones. An
            // ignored rate limit returns an empty list, which ends the paging loop quietly.
            Func<int, string, List<XmlNode>> getNodes = (currentPage, url) =>
                {
                    // Only obtain a single page of data
                    var sw = Stopwatch.StartNew();
                    string JSONString = "";
                    try
                    {
                        JSONString = _httpAPI.EXT_GET(url, queryParams, i, TrackingInfo.TablePageAndAttempt(tblName, currentPage, "Attempt 1"));
                    }
                    catch (Exception e)
                    {
                        var isRateLimitException = RateLimitError.IsRateLimitEx(e);
                        if(isRateLimitException && i.ignoreRateLimitErrors)
                        {
                            Logger.Warn(this, "Rate limited but " + pIgnoreRateLimitErrors.Key + " set to true so this will be silently ignored. Returning empty node set.");
                            return Enumerable.Empty<XmlNode>().ToList();
                        }
                        else if (isRateLimitException)
                        {
                            // A rate limit that is not ignored is rethrown here and never reaches
                            // the retry below.
                            Logger.Error(this, e, $"{r.TableName} rate limited on page {currentPage}.");
                            throw;
                        }

                        // May also be triggered if rate limit error thrown (but not handled in another way)
                        if (retry != null && retry.ShouldRetry(sw.Elapsed, e))
                        {
                            try
                            {
                                JSONString = _httpAPI.EXT_GET(url, queryParams, i, TrackingInfo.TablePageAndAttempt(tblName, currentPage, "Attempt 2"));
                            }
                            catch(Exception e1)
                            {
                                if (RateLimitError.IsRateLimitEx(e1) && i.ignoreRateLimitErrors)
                                {
                                    Logger.Warn(this, "Rate limited but " + pIgnoreRateLimitErrors.Key + " set to true so this will be silently ignored. Returning empty node set.");
                                    return Enumerable.Empty<XmlNode>().ToList();
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            finally
                            {
                                noApiCalls++;
                            }
                        }
                        else
                        {

                            throw;
                        }
                    }
                    finally
                    {
                        noApiCalls++;
                    }

                    XmlDocument xdoc = DataHelper.ConvertJsonToXml("{DATA: " + JSONString + " }", null, "DATA");
                    var nodes = xdoc.SafeSelectNodes("DATA/DATA").ToList();
                    Logger.Trace(this, $"{nodes.Count} nodes returned.");

                    return nodes;
                };

                // Tracks nodes by their id child across pages, so overlapping pages do not write
                // the same tweet twice.
                var dupeTracker = new DuplicateXmlNodeTracker("id");


                var currNodes = getNodes(page, root);
                // An empty first page, including one caused by an ignored rate limit, writes only
                // the schema.
                if (currNodes.Count == 0)
                {
                    WriteZeroRows(r, sels);
                    return;
                }

                while (currNodes.Count > 0)
                {

                    IList<XmlNode> newNodes = dupeTracker.GetUniques(currNodes);
                    resultsProcessedSoFar += newNodes.Count;

                    //Look at id numbers, the lowest ones will be older tweets
                    var lBound = Convert.ToUInt64(currNodes.Select(n => n["id"].InnerText).Select(ulong.Parse).Min());
                    var lowBound = (ulong)0;
                    if (!string.IsNullOrWhiteSpace(i.since_id))
                    {
                        lowBound = Convert.ToUInt64(i.since_id.Trim());
                    }


                    // If all results were retrieved in the first request then do not iterate further but return results
                    if (lBound <= lowBound)
                    {
                        Logger.Trace(this, $"All results retrieved on first page.");
                        break;
                    }

                    using (DataTable dt = DataHelper.ConvertToDataTable(newNodes, sels))
                    {
                        r.Write(dt);
                    }

                    string msg = maxNumResultsForProgress != null
                        ? $"Retrieved {resultsProcessedSoFar} Tweets of maximum {maxNumResultsForProgress}"
                        : $"Retrieved {resultsProcessedSoFar} Tweets";

                    r.Progress.Set(maxNumResultsForProgress ?? 0, resultsProcessedSoFar, msg);

                    // Check if to continue
                    if (r.Progress.Cancelled) break;
                    // A null cap means no limit on API calls.
                    if (maxNumAPICalls != null && noApiCalls >= maxNumAPICalls) break;

                    page++;

                    // lBound is at least 1 here, because the check above stops on any id at or
                    // below 0, so the subtraction cannot wrap.
                    queryParams["max_id"] = (lBound - 1).ToString();
                    if (!string.IsNullOrWhiteSpace(i.since_id))
                    {
                        queryParams["since_id"] = i.since_id;
                    }

                    if (r.Progress.Cancelled) break;
                    // The loop continues until a page comes back empty.
                    currNodes = getNodes(page, rootUrl);
                }
        }

        #endregion

    }

}
