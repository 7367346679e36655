/*
 * Exposes YouTube Data API v3 resources as named tables that a host asks for by name.
 * PopulateTableSet must run first: it builds the Google OAuth2 helper and HTTP helper, creates the
 * shared parameter objects, and registers each table with its required and optional parameters.
 * Each request then goes through onRequestTable, which copies validated parameter values into a
 * private Inputs object and refuses to continue without a refresh token. WriteTable turns the
 * table name into one or more request URLs plus selectors. WriteLoopedTable follows nextPageToken,
 * converts each JSON page to XML, drops rows whose key column was already seen, and writes each
 * page until it hits the row cap, an empty page, cancellation or the last page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace YouTubeConnector
{
    public class YouTubeConnector : APIConnectorBase
    {
        #region members


        /// <summary>
        /// Items requested per page. It is also the chunk size for id lists, the lower bound of
        /// pMaxResults, and the row count quoted in the quota notes, so changing it changes all
        /// four.
        /// </summary>
        private const int pageSize = 50;

        /// <summary>
        /// Query Q
        /// </summary>
        private ParameterSimple pQuery;
        /// <summary>
        /// pub_after
        /// </summary>
        private ParameterSimple pPublishedAfter;
        /// <summary>
        /// pub_before
        /// </summary>
        private ParameterSimple pPublishedBefore;
        /// <summary>
        /// vid_ids D
        /// </summary>
        private ParameterSimple pVideoIds;
        /// <summary>
        /// content_details
        /// </summary>
        private ParameterSimple pIncludeContentDetails;
        /// <summary>
        /// status
        /// </summary>
        private ParameterSimple pIncludeStatus;
        /// <summary>
        /// vid_id D
        /// </summary>
        private ParameterSimple pVideoId;
        /// <summary>
        /// com_id D
        /// </summary>
        private ParameterSimple pCommentId;
        /// <summary>
        /// cha_id D
        /// </summary>
        private ParameterSimple pChannelId;
        /// <summary>
        /// cha_ids D
        /// </summary>
        private ParameterSimple pChannelIds;
        /// <summary>
        /// searchTerms
        /// </summary>
        private ParameterSimple pCommentSearchTerms;
        /// <summary>
        /// reg_code
        /// </summary>
        private ParameterSimple pRegionCode;
        /// <summary>
        /// max_resu
        /// </summary>
        private ParameterSimple pMaxResults;
        /// <summary>
        /// max_resu_comment
        /// </summary>
        private ParameterSimple pCommentMaxResults;

        /// <summary>
        /// Holds the OAuth2 refresh token that onRequestTable reads. Every table registered in
        /// PopulateTableSet lists it as required.
        /// </summary>
        private ParameterOAuth2Token pOauthToken;


        /// <summary>
        /// Per-request snapshot of parameter values. It is filled inside the host's thread-safe
        /// validation callback, so WriteTable and the paging loop read only this object and never
        /// the shared parameter fields.
        /// </summary>
        private class Inputs
        {
            internal String query;
            internal String refresh_token;
            internal String videoIds;
            internal String videoId;
            internal String commentId;
            internal String channelId;
            internal String channelIds;
            internal String commentSearchTerms;
            internal String regionCode;
            internal bool includeContentDetails;
            internal bool includeStatus;
            /// <summary>
            /// Null when the matching date parameter is empty. The value is passed through
            /// ToRFC3339DateTime when the request URL is built.
            /// </summary>
            internal DateTime? publishedBefore;
            internal DateTime? publishedAfter;
            /// <summary>
            /// A null value means WriteLoopedTable applies no row cap and pages until the API stops
            /// returning a nextPageToken or returns a page with no new rows.
            /// </summary>
            internal int? maxResults;
            internal int? commentMaxResults;
        }

        /// <summary>
        /// Created in PopulateTableSet. It also supplies the auth-check table, the OAuth URLs for
        /// GetRequiredPermissions and the revoke URL, so those members depend on PopulateTableSet
        /// having run.
        /// </summary>
        private GoogleOAuth2Implementation _oauth2Implementation;
        /// <summary>
        /// Performs every GET against the API, using the refresh token from the request's Inputs.
        /// </summary>
        private IOAuth2WithRefreshTokenAPIHelper _httpGAPI;

        public override string Name
        {
            get { return "Garvovex YouTube Data Connector"; }
        }

        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:Youtube_data_connector"); }
        }

        public override string APIVersion
        {
            get { return "v3"; }
        }

        /// <summary>
        /// Reads the client id, secret and redirect URL for this ConnectorId from the host
        /// settings, then builds the OAuth2 and HTTP helpers, every parameter, and every table
        /// definition. A table name registered here must also have a case in WriteTable, or a
        /// request for it reaches the default branch and throws.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts) {
            string clientid = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string secret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            string redirect = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);

            // The scope string asks for email and profile plus the youtube and youtube.force-ssl
            // scopes. Tokens issued under it are what every request below is sent with.
            _oauth2Implementation =
                new GoogleOAuth2Implementation(clientid, secret, redirect,
                                               "email profile https://www.googleapis.com/auth/youtube https://www.googleapis.com/auth/youtube.force-ssl",
                                               HostServices.APICallTracker);

            _httpGAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

            pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            pQuery = new ParameterSimple("query") { Label = "Query", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.STRING,
                Notes="Please see the help page for this connector to see how to construct this."};

            // The labels are kept in locals so that each date parameter's note can name the other
            // one by its displayed label.
            string lblPubAfter="Published after";
            string lblPubBefore="Published before";
            pPublishedAfter = new ParameterSimple("publishedAfter") { Label = lblPubAfter, ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.DATETIME,
                Notes=String.Format("If this overlaps with '{0}' then both dates are ignored by the API.", lblPubBefore)};
            pPublishedBefore = new ParameterSimple("publishedBefore") { Label = lblPubBefore, ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.DATETIME,
                Notes=String.Format("If this overlaps with '{0}' then both dates are ignored by the API.", lblPubAfter)};
            // Ties the publishedBefore parameter's validation to the publishedAfter parameter, so
            // the pair is checked together during
            // ValidateAndUpdateParameterCurrentValuesThreadSafe.
            pPublishedBefore.AddValidationRule(new ValidateStartDate(pPublishedAfter));


            pVideoIds = new ParameterSimple("videoIds") { Label = "Video Ids", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING,
                Notes="Comma separated list of video ids."};
            // Caps the raw text length of the comma-separated list. The ids are later split,
            // deduplicated and sent in groups of pageSize, so the number of API calls grows with
            // the list.
            pVideoIds.AddValidationRule(new LengthValidationRule(10000));

            pIncludeContentDetails = new ParameterSimple("includeContentDetails") { Label = "Include Content Details", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.BOOL,
                Notes="Check this to include extra content details e.g. duration. Note this will incur an extra 2 API quota units for each 50 rows returned."
            };


            pIncludeStatus = new ParameterSimple("includeStatus")
                {
                    Label = "Include Status", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.BOOL,
                    Notes="Check this to include extra status information e.g. privacyStatus. Note this will incur an extra 2 API quota units for each 50 rows returned."
                };


            pVideoId = new ParameterSimple("videoId") { Label = "Video Id", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING,
                Notes="Single video id."
            };
            pCommentId = new ParameterSimple("commentId") { Label = "Comment Id", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING,
                Notes="Single comment id."
            };

            pChannelId = new ParameterSimple("channelId") { Label = "Channel Id", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING,
                Notes="Single channel id."
            };

            pChannelIds = new ParameterSimple("channelIds") { Label = "Channel Ids", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING,
                Notes="Comma separated list of channel ids."
            };
            pChannelIds.AddValidationRule(new LengthValidationRule(10000));

            pCommentSearchTerms = new ParameterSimple("commentSearchTerms")
            {
                Label = "Search Terms",
                ParameterMode = eInputParameterMode.OPTIONAL,
                Type = eInputParameterType.STRING,
                Notes="Filter by the specified search terms."
            };

            pRegionCode = new ParameterSimple("regionCode") { Label="Region Code", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING,
                Notes="An <a href='https://wikipedia.org/wiki/ISO_3166-1_alpha-2' target='_blank'>ISO 3166-1 alpha-2</a> country code."
            };
            // When hosted in the integrated environment, the HTML anchor in the note is replaced
            // with plain text that carries the same reference.
            if (HostServices.Environment.IsRunningIntegratedInSense) {
                pRegionCode.Notes = "ISO 3166-1 alpha-2 country code. [https://wikipedia.org/wiki/ISO_3166-1_alpha-2]";
            }
            pRegionCode.AddValidationRule(new IsoValidationRule("ISO 3166-1 alpha-2"));

            // The allowed range is pageSize to 500, so with pageSize 50 at least one full page is
            // always wanted. The value caps the total number of unique rows written, not the page
            // size sent to the API.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max results", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.INTEGER, DefaultValue = "100",
                Minimum=pageSize, Maximum=500, Notes=String.Format("Value should be between {0} and {1}. If left blank defaults to {2}. Note that this is an approximate value as the API may return duplicates which are removed.", pageSize, 500, "100")
            };

            // Unlike pMaxResults, this value is sent directly as the per-page maxResults query
            // parameter and also caps the total row count. For example, 20 asks for pages of 20
            // and stops once 20 unique rows are written.
            pCommentMaxResults = new ParameterSimple("commentMaxResults") {
                Label="Max results", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.INTEGER, DefaultValue="20",
                Minimum=1,Maximum=100, Notes=String.Format("Value should be between {0} and {1}. If left blank defaults to {2}. Note that this is an approximate value as the API may return duplicates which are removed.", 1, 100, "20")
            };

  
            // Connection-check table. WriteTable answers it from the OAuth2 helper's auth-check
            // table instead of calling the YouTube API.
            ts.AddTableDefinition("CanAuthenticate")
               .SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable)
               .SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema)
               .AsRequired(pOauthToken)
               .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));


            // Searches only the authenticated user's own videos (forMine=true). The query is
            // optional here, while VideoSearch and ChannelSearch require it.
            ts.AddTableDefinition("UserVideos")
               .AsRequired(pOauthToken)
               .AsOptional(pQuery, pMaxResults)
               .SetNotes("The authenticated user's videos. " + GetQuotaInfo(100));

            ts.AddTableDefinition("VideoSearch")
               .AsRequired(pOauthToken, pQuery)
               .AsOptional(pChannelId, pPublishedAfter, pPublishedBefore, pRegionCode, pMaxResults)
               .SetNotes("Search all videos. " + GetQuotaInfo(100));

            ts.AddTableDefinition("ChannelSearch")
               .AsRequired(pOauthToken, pQuery)
               .AsOptional(pPublishedAfter, pPublishedBefore, pRegionCode, pMaxResults)
               .SetNotes("Search all channels. " + GetQuotaInfo(100));


            // Requires an explicit id list. Each of the two optional flags adds an API part and a
            // set of selector columns in WriteTable.
            ts.AddTableDefinition("VideoStatistics")
               .AsRequired(pOauthToken, pVideoIds)
               .AsOptional(pIncludeContentDetails, pIncludeStatus)
               .SetNotes("Statistics for a video. " + GetQuotaInfo(5) + "<br /><br />Note that the duration column is an <a href='https://en.wikipedia.org/wiki/ISO_8601#Durations' target='_blank'>ISO 8601 duration</a>.<br /><br />Note that the duration_timespan column is a string representation of a <a href='https://docs.microsoft.com/en-us/dotnet/standard/base-types/standard-timespan-format-strings' target='_blank'>TimeSpan</a> [-][d.]hh:mm:ss[.fffffff]");

            ts.AddTableDefinition("ChannelStatistics")
               .AsRequired(pOauthToken, pChannelIds)
               .SetNotes("Statistics for a channel. " + GetQuotaInfo(3));

            ts.AddTableDefinition("HomePageActivities")
                .AsRequired(pOauthToken)
                .AsOptional(pPublishedAfter, pPublishedBefore, pRegionCode, pMaxResults)
                .SetNotes("Activities from home page. " + GetQuotaInfo(5));

            ts.AddTableDefinition("MyActivities")
                .AsRequired(pOauthToken)
                .AsOptional(pPublishedAfter, pPublishedBefore, pRegionCode, pMaxResults)
                .SetNotes("Activities from my channel. " + GetQuotaInfo(5));

            ts.AddTableDefinition("ChannelActivities")
                .AsRequired(pOauthToken, pChannelId)
                .AsOptional(pPublishedAfter, pPublishedBefore, pRegionCode, pMaxResults)
                .SetNotes("Activities for a specific channel. " + GetQuotaInfo(5));


            // A 403 response is not handled here and surfaces from the HTTP helper as-is.
            ts.AddTableDefinition("VideoComments")
                .AsRequired(pOauthToken, pVideoId)
                .AsOptional(pCommentSearchTerms, pCommentMaxResults)
                .SetNotes("List of comments for a video.<br /><br />Note - if comments have been disabled for this video you will receive a 403 error. " + GetCommentsQuotaInfo());

            ts.AddTableDefinition("ChannelComments")
                .AsRequired(pOauthToken, pChannelId)
                .AsOptional(pCommentSearchTerms, pCommentMaxResults)
                .SetNotes("List of comments for a channel. " + GetCommentsQuotaInfo());

            ts.AddTableDefinition("CommentResponses")
                .AsRequired(pOauthToken, pCommentId)
                .AsOptional(pCommentMaxResults)
                .SetNotes("List of responses to a comment. " + GetCommentsQuotaInfo());
        }

        /// <summary>
        /// Builds the quota note shown on a table. For example, GetQuotaInfo(100) reads as 100
        /// units per 50 rows at the current pageSize.
        /// </summary>
        private string GetQuotaInfo(int quotaCost) {
            return String.Format("This will use {0} API quota units for each {1} rows returned. See <a href='https://developers.google.com/youtube/v3/getting-started#quota' target='_blank'>this page</a> for more details on the YouTube API quota.", quotaCost, pageSize);
        }

        /// <summary>
        /// Entry point for one table request. It snapshots parameters, checks that a refresh token
        /// is present, then delegates to WriteTable, which writes rows to r.
        /// </summary>
        protected override void onRequestTable(RequestPackage r) {

            Inputs i = new Inputs();
            // Parameter objects are fields shared by all requests, so their current values are
            // validated and copied inside this callback rather than read later.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () => {
                i.query = pQuery.CurrentValue;
                i.publishedBefore = pPublishedBefore.CurrentValueAsDate();
                i.publishedAfter = pPublishedAfter.CurrentValueAsDate();

                // The token comes from the token parameter and not from a ParameterSimple, so an
                // empty value here means the user has not authenticated.
                i.refresh_token = pOauthToken.refresh_token;
                i.videoIds = pVideoIds.CurrentValue;
                i.includeContentDetails = pIncludeContentDetails.CurrentValueAsBool();
                i.includeStatus = pIncludeStatus.CurrentValueAsBool();
                i.videoId = pVideoId.CurrentValue;
                i.commentId = pCommentId.CurrentValue;
                i.channelId = pChannelId.CurrentValue;
                i.channelIds = pChannelIds.CurrentValue;
                i.regionCode = pRegionCode.CurrentValue;
                i.maxResults = pMaxResults.CurrentValueAsInt();
                i.commentSearchTerms = pCommentSearchTerms.CurrentValue;
                i.commentMaxResults = pCommentMaxResults.CurrentValueAsInt();
            });
            // Throws only when the table takes the token parameter, the token is null or empty,
            // and the table is not listed in notImplementedTableNames. The balloon is shown before
            // the throw so the user sees the reason.
            if (tableSet.ContainsTableAndParameter(r.TableName, pOauthToken) && String.IsNullOrEmpty(i.refresh_token) && !notImplementedTableNames.Contains(r.TableName)) {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                throw new APIConnectorInterfaces.Exceptions.APIConnectorException("No refresh_token found for " + Name, this, null);
            }

            WriteTable(r, r.TableName, i);
        }

        #region schemas

        /// <summary>
        /// Table names in this list skip the missing-token check in onRequestTable.
        /// </summary>
        private static readonly IEnumerable<String> notImplementedTableNames = new List<string>(){                                                                                                                    "OtherData" };

        /// <summary>
        /// Maps a table name to its endpoint, query parameters, node XPath, selectors and duplicate
        /// key, then hands the work to WriteLoopedTable. Names that are not handled throw
        /// APIConnectorUnsupportedTableException.
        /// </summary>
        private void WriteTable(RequestPackage r, String tbl, Inputs inputs) {
            switch (tbl) {
                case "CanAuthenticate": {
                    using (DataTable dt = _oauth2Implementation.GetAuthCheckTable(inputs.refresh_token, DataHelper, Logger)) {
                        r.WriteSingle(dt);
                    }
                    break;
                }
                case "UserVideos": {
                    // Each page asks for pageSize items. The total cap comes from
                    // inputs.maxResults and is enforced by WriteLoopedTable, not by the API.
                    String uri = "https://www.googleapis.com/youtube/v3/search" + Param.Get(
                        new Param("part", "id,snippet", true),
                        new Param("forMine", "true", true),
                        new Param("type", "video", true),
                        new Param("q", inputs.query, true),
                        new Param("maxResults", pageSize.ToString(), true));
                    // Search results nest the video id under id/videoId, so that path is the
                    // duplicate key. Repeated videos across pages are written only once.
                    WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_searchVideos, "id/videoId", inputs.maxResults);
                    break;
                }
                case "VideoSearch": {
                    String uri = "https://www.googleapis.com/youtube/v3/search" + Param.Get(
                        new Param("part", "id,snippet", true),
                        new Param("channelId", inputs.channelId, true),
                        new Param("type", "video", true),
                        new Param("q", inputs.query, true),
                        new Param("publishedAfter", inputs.publishedAfter.ToRFC3339DateTime(), true),
                        new Param("publishedBefore", inputs.publishedBefore.ToRFC3339DateTime(), true),
                        new Param("regionCode", inputs.regionCode, true),
                        new Param("maxResults", pageSize.ToString(), true));
                    WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_searchVideos, "id/videoId", inputs.maxResults);
                    break;
                }
                case "ChannelSearch": {
                    // Same search endpoint as VideoSearch but with type=channel and no channelId
                    // filter. The duplicate key is id/channelId.
                    String uri = "https://www.googleapis.com/youtube/v3/search" + Param.Get(
                        new Param("part", "id,snippet", true),
                        new Param("type", "channel", true),
                        new Param("q", inputs.query, true),
                        new Param("publishedAfter", inputs.publishedAfter.ToRFC3339DateTime(), true),
                        new Param("publishedBefore", inputs.publishedBefore.ToRFC3339DateTime(), true),
                        new Param("regionCode", inputs.regionCode, true),
                        new Param("maxResults", pageSize.ToString(), true));
                    WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_searchChannels, "id/channelId", inputs.maxResults);
                    break;
                }
                case "VideoStatistics": {
                    // Each optional part is matched by extra selectors so the columns line up with
                    // the data requested. With both flags set, part becomes
                    // "id,snippet,statistics,contentDetails,status".
                    String part = "id,snippet,statistics";
                    List<Selector> sels = new List<Selector>(SELS_V3.YT_videoStatistics);
                    if (inputs.includeContentDetails) {
                        part += ",contentDetails";
                        sels.AddRange(SELS_V3.YT_videoStatisticsContentDetails);
                    }
                    if (inputs.includeStatus) {
                        part += ",status";
                        sels.AddRange(SELS_V3.YT_videoStatisticsStatus);
                    }

                    //remove dupes
                    List<String> listOfVideoIds = inputs.videoIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Distinct().ToList();

                    // Groups the ids by pageSize so that each videos request carries one group in
                    // its id parameter. For example, 120 ids lead to three requests.
                    List<List<string>> idsToLoop = Util.GetSubLists(listOfVideoIds, pageSize);
                    // A single checker is shared by every group's request, so an id returned in
                    // more than one response is written only once across the whole table.
                    ColumnValueChecker c = new ColumnValueChecker("id");

                    List<String> idsFound=new List<String>();
                    // Called after each page is written, with that page's DataTable. It collects
                    // the trimmed id column values into idsFound.
                    Action<DataTable> checker = delegate (DataTable dt) {
                        var nextTLR = dt.Rows.Cast<DataRow>().Select(a => a["id"]?.ToString()?.Trim());
                        idsFound.AddRange(nextTLR);
                    };

                    foreach (List<string> ids in idsToLoop)
                    {
                        String uri = "https://www.googleapis.com/youtube/v3/videos" + Param.Get(
                            new Param("part", part, true),
                            new Param("id", String.Join(",", ids), true));
                        // No row cap is passed (null), so each group is read in full, following
                        // nextPageToken if the response has one.
                        WriteLoopedTable(c, uri, inputs.refresh_token, r, "//items", sels,null, checker);
                    }
                    break;
                }
                case "ChannelStatistics": {
                    // Only the statistics part is requested. The selectors from
                    // YT_channelStatistics must match the fields in that part.
                    String part = "statistics";
                    List<Selector> sels = new List<Selector>(SELS_V3.YT_channelStatistics);

                    //remove dupes
                    var listOfChannelIds = inputs.channelIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Distinct().ToList();
                    List<List<string>> idsToLoop = Util.GetSubLists(listOfChannelIds, pageSize);
                    ColumnValueChecker c = new ColumnValueChecker("id");

                    foreach (List<string> ids in idsToLoop) {
                        String uri = "https://www.googleapis.com/youtube/v3/channels" + Param.Get(
                            new Param("part", part, true),
                            new Param("id", String.Join(",", ids), true));
                        // Uses the same grouping and shared duplicate checker as VideoStatistics,
                        // but without a per-page callback.
                        WriteLoopedTable(c, uri, inputs.refresh_token, r, "//items", sels, null);
                    }
                    break;
                }
                case "HomePageActivities": {
                    // Activities from the home feed (home=true). Rows are deduplicated on the
                    // top-level id.
                    String uri = "https://www.googleapis.com/youtube/v3/activities" + Param.Get(
                        new Param("part", "id,snippet,contentDetails", true),
                        new Param("home", "true", true),
                        new Param("publishedAfter", inputs.publishedAfter.ToRFC3339DateTime(), true),
                        new Param("publishedBefore", inputs.publishedBefore.ToRFC3339DateTime(), true),
                        new Param("regionCode", inputs.regionCode, true),
                        new Param("maxResults", pageSize.ToString(), true));
                    WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_activities, "id", inputs.maxResults);
                    break;
                }
                case "MyActivities": {
                    // Same shape as HomePageActivities, but selected with mine=true.
                    String uri = "https://www.googleapis.com/youtube/v3/activities" + Param.Get(
                        new Param("part", "id,snippet,contentDetails", true),
                        new Param("mine", "true", true),
                        new Param("publishedAfter", inputs.publishedAfter.ToRFC3339DateTime(), true),
                        new Param("publishedBefore", inputs.publishedBefore.ToRFC3339DateTime(), true),
                        new Param("regionCode", inputs.regionCode, true),
                        new Param("maxResults", pageSize.ToString(), true));
                    WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_activities, "id", inputs.maxResults);
                    break;
                }
                case "ChannelActivities": {
                    // Same shape again, filtered by the single required channel id.
                    String uri = "https://www.googleapis.com/youtube/v3/activities" + Param.Get(
                        new Param("part", "id,snippet,contentDetails", true),
                        new Param("channelId", inputs.channelId, true),
                        new Param("publishedAfter", inputs.publishedAfter.ToRFC3339DateTime(), true),
                        new Param("publishedBefore", inputs.publishedBefore.ToRFC3339DateTime(), true),
                        new Param("regionCode", inputs.regionCode, true),
                        new Param("maxResults", pageSize.ToString(), true));
                    WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_activities, "id", inputs.maxResults);
                    break;
                }

                case "VideoComments":
                    {
                        // The per-page maxResults equals commentMaxResults. When the value is
                        // null, Nullable<int>.ToString() yields an empty string for that query
                        // parameter, and the paging loop has no cap.
                        String uri = "https://www.googleapis.com/youtube/v3/commentThreads" + Param.Get(
                            new Param("part","snippet", true),
                            new Param("videoId", inputs.videoId, true),
                            new Param("searchTerms", inputs.commentSearchTerms, true),
                            new Param("maxResults", inputs.commentMaxResults.ToString(),true));
                        WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_comments, "id", inputs.commentMaxResults);
                        break;
                    }
                case "ChannelComments":
                    {
                        // Same as VideoComments but filtered by channelId instead of videoId, with
                        // the same selectors and duplicate key.
                        String uri = "https://www.googleapis.com/youtube/v3/commentThreads" + Param.Get(
                            new Param("part", "snippet", true),
                            new Param("channelId", inputs.channelId, true),
                            new Param("searchTerms", inputs.commentSearchTerms, true),
                            new Param("maxResults", inputs.commentMaxResults.ToString(), true));
                        WriteLoopedTable(uri, inputs.refresh_token, r, "//items", SELS_V3.YT_comments, "id", inputs.commentMaxResults);
                        break;
                    }
                case "CommentResponses": {
                        // Reads a single comment thread by id with part=replies. The rows are the
                        // thread's reply comments, not the thread itself.
                        String uri = "https://www.googleapis.com/youtube/v3/commentThreads" + Param.Get(
                            new Param("part", "replies", true),
                            new Param("id", inputs.commentId, true),
                            new Param("maxResults", inputs.commentMaxResults.ToString(), true));
                        // The node XPath goes down to the nested reply comments, so each reply
                        // becomes a row and is deduplicated on its own id.
                        WriteLoopedTable(uri, inputs.refresh_token, r, "//items/replies/comments", SELS_V3.YT_commentResponses, "id", inputs.commentMaxResults);
                        break;
                    }
                default: throw new APIConnectorInterfaces.Exceptions.APIConnectorUnsupportedTableException(this, tbl, null);
            }
        }
        /// <summary>
        /// Will stop when the maxResults row count is reached.
        /// </summary>
        /// <param name="uniqueColumnXPath">the column used to discard duplicate rows</param>
        /// <param name="maxResults">the maximum number of actual rows in the final table</param>
        private void WriteLoopedTable(String startUrl, String refreshToken,  RequestPackage r, String nodeXPath, List<Selector> sels, String uniqueColumnXPath, int? maxResults) {
            ColumnValueChecker c = new ColumnValueChecker(uniqueColumnXPath);
            WriteLoopedTable(c, startUrl, refreshToken, r, nodeXPath, sels, maxResults, null);
        }
        /// <summary>
        /// Will stop when the maxResults row count is reached.
        /// </summary>
        /// <param name="maxResults">the maximum number of actual rows in the final table</param>
        /// <param name="checker">callback invoked with each written page</param>
        private void WriteLoopedTable(ColumnValueChecker columnValueChecker, String startUrl, String refreshToken, RequestPackage r, String nodeXPath, List<Selector> sels, int? maxResults, Action<DataTable> checker = null)
        {
            // Page counter used for the tracking info and the progress text. It starts at 1 on the
            // first fetch.
            int lp = 0;
            // Counts unique rows written so far. Duplicates are not counted, so more pages may be
            // fetched to reach maxResults.
            int nodesConsideredForWriting = 0;
            string url = startUrl;
            // Stops when there is no next URL or when the cap is reached. A null maxResults
            // removes the cap.
            while (url != null && (maxResults == null || nodesConsideredForWriting < maxResults))
            {
                lp++;
                // Fetches using the refresh token. Page numbers in TrackingInfo let the host
                // attribute each call to a table and page.
                String json = _httpGAPI.GetWithRefreshToken(url, refreshToken, TrackingInfo.TableAndPage(r.TableName, lp)).ReadString();
                // Checks for cancellation right after the network call, before any parsing or
                // writing.
                if (r.Progress.Cancelled)
                {
                    break;
                }

                // The JSON is converted to XML so that nodeXPath, the duplicate key and the
                // selectors can all be XPath expressions.
                XmlDocument doc = DataHelper.ConvertJsonToXml(json);

                // condense doc here to remove dupes
                IList<XmlNode> nodes = doc.SafeSelectNodes(nodeXPath);

                var discardedItemCount = 0; // this should only be the items discarded because the ID already exists.
                // Limits how many nodes of this page are examined. For example, maxResults 100
                // with 80 already written and a 50-item page gives min(50, 20) = 20.
                int writeLimit=nodes.Count;
                if (maxResults != null) {
                    //don't write more than maxResults.
                    writeLimit = Math.Min(writeLimit, maxResults.Value - nodesConsideredForWriting);
                }

                List<XmlNode> uniqueNodes = new List<XmlNode>();
                // Only the first writeLimit nodes reach the checker. Nodes beyond the limit are
                // neither written nor recorded as seen.
                for (int i = 0; i < writeLimit; i++)
                {
                    XmlNode n = nodes[i];
                    // Nodes the checker reports as already seen are counted in discardedItemCount
                    // and left out of the page.
                    if (columnValueChecker.IsUnique(n))
                    {
                        uniqueNodes.Add(n);
                    }
                    else
                    {
                        discardedItemCount++;
                    }
                }
                nodesConsideredForWriting += uniqueNodes.Count;

                if (maxResults != null)
                {
                    // The progress total is the smaller of maxResults and the API's
                    // pageInfo/totalResults, or maxResults when that node is absent. For example,
                    // 37 results with a cap of 100 gives 37. int.Parse throws if the node text is
                    // not an integer.
                    var totalResults = doc.SelectSingleNode("//pageInfo/totalResults");
                    int totRes = 0;
                    if (totalResults == null)
                    {
                        totRes = maxResults.Value;
                    }
                    else
                    {
                        int tr = int.Parse(totalResults.InnerText);
                        totRes=Math.Min(maxResults.Value, tr);
                    }
                    r.Progress.Set(totRes, nodesConsideredForWriting, String.Format("Retrieving page " + (lp) + " of results ({0} of {1})", nodesConsideredForWriting, totRes));
                }
                else
                {
                    // With no cap, the total is passed as 0 and only the running count is
                    // reported.
                    r.Progress.Set(0, nodesConsideredForWriting, String.Format("Retrieving page " + (lp) + " of results ({0})", nodesConsideredForWriting));
                }

                if (r.Progress.Cancelled)
                {
                    break;
                }

                // Selectors turn the unique nodes into columns. The table is disposed after it is
                // written and after the optional callback sees it.
                using (DataTable dt = DataHelper.ConvertToDataTable(uniqueNodes, sels))
                {
                    r.Write(dt);
                    checker?.Invoke(dt);
                }

                //bail out here if cancelled. Don't change the url in case there's a retry and the request can start from the preruquest point.
                if (r.Progress.Cancelled || uniqueNodes.Count==0)
                {
                    break;
                }

                // The next URL is always startUrl plus one pageToken, so tokens from earlier pages
                // never pile up in the query string.
                XmlNode nextTokenNode = doc.SelectSingleNode("//nextPageToken");
                if (nextTokenNode != null && !String.IsNullOrEmpty(nextTokenNode.InnerText))
                {
                    url = startUrl + "&pageToken=" + nextTokenNode.InnerText;
                }
                else
                {
                    // A missing or empty token means the last page was read, and the loop
                    // condition ends the loop.
                    url = null;
                }

            }
        }
        #endregion
        /// <summary>
        /// Required for date fields. Enable the query engine to return native date/time fields.
        /// </summary>
        /// <param name="tableName">the name of the table</param>
        /// <param name="columnName">the name of the column</param>
        /// <param name="qualifier">the table qualifier</param>
        /// <returns></returns>
        public override string[] GetAdditionalFields(String tableName, String columnName, String qualifier) {
            if (SELS_V3.TableToSelector.ContainsKey(tableName)) {
                // get the column and check if it is a datetime
                if (SELS_V3.TableToSelector[tableName].SingleOrDefault(x => x.Name == columnName && x.Type == eDataType.DATETIME) != null) {
                    return new string[] {
                        GetAdditionalFieldsHelper.Timestamp(/*IGNORE TZ*/"left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                        GetAdditionalFieldsHelper.Date(/*IGNORE TZ*/"left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName)
                    };
                }
            }
            return null;
        }

        public override IRequiredPermissions GetRequiredPermissions() {
            // Lists the distinct OAuth URLs from the helper and adds the API base path if it is
            // not already present. This depends on _oauth2Implementation, which PopulateTableSet
            // sets.
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().Distinct().ToArray()).
                AddIfNotPresent("https://www.googleapis.com/youtube/v3");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog() {
            return UsefulLink.Single("YouTube revision history", "https://developers.google.com/youtube/v3/revision_history");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs() {
            return UsefulLink.Single("YouTube API docs", "https://developers.google.com/youtube/v3/");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage() {
            // No status page is offered, so an empty sequence is returned rather than null.
            return Enumerable.Empty<UsefulLink>();
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList() {
            // The single revoke URL is also what the CanAuthenticate notes are built from in
            // PopulateTableSet.
            return UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);
        }

        public override string GetRSSFeedForAPI() {
            return "https://developers.google.com/youtube/v3/feeds/data-api-revision-history.xml";
        }

        private string GetCommentsQuotaInfo() {
            // A fixed quota figure shared by the three comment tables. Unlike GetQuotaInfo, it is
            // not tied to pageSize.
            return "This will use 3 API quota units. See <a href='https://developers.google.com/youtube/v3/getting-started#quota' target='_blank'>this page</a> for more details on the YouTube API quota.";
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse() {
            return new List<UsefulLink> {
                new UsefulLink("Terms of Service", "https://developers.google.com/youtube/terms", "")
            };
        }

        /// <summary>
        /// Reports the connector's price band to the host as FREE.
        /// </summary>
        public override ePriceBand GetPriceBand() {
            return ePriceBand.FREE;
        }

        public override string LefAttributeName {
            get {
                // Fixed identifier returned to the host for this connector.
                return "YOUTUBE";
            }
        }

        #endregion
    }
}
