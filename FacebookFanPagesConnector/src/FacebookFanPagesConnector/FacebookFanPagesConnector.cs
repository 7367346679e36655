/*
 * Serves Facebook Graph API data about users, pages, page feeds and post comments as named tables
 * for a host that sends table requests. PopulateTableSet must run first: it picks the OAuth2 flow
 * from connector settings, builds the call throttler and HTTP helper, and declares every parameter
 * and table definition that later requests are validated against. Each request then passes through
 * onRequestTable, which copies the current parameter values into an Inputs snapshot and dispatches
 * by table name to the auth check, the single-object writers or the paginated writer. Every HTTP
 * call goes through MakeRequest, which waits on the shared throttler and sends the token as a URL
 * parameter. Some single-object results are kept in the host cache for up to twelve hours.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.Facebook;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace FacebookFanPagesConnector
{
    public class FacebookFanPagesConnector : APIConnectorBase
    {
        #region Fields
        public static readonly string API_VERSION = "v4.0";
        /// <summary>
        /// Base for every request URL; callers append an object id and an optional path. For
        /// example, an id of 123 gives API_ROOT + "123" for the object and API_ROOT + "123/feed"
        /// for its feed. GetRequiredPermissions also adds it to the permissions list.
        /// </summary>
        private static readonly string API_ROOT = "https://graph.facebook.com/" + API_VERSION + "/";

        /// <summary>
        /// Entries older than this are deleted before each cache read, so cached object types and
        /// response bodies are reused for at most twelve hours.
        /// </summary>
        private static readonly TimeSpan MAX_CACHE_AGE = TimeSpan.FromHours(12);

        /// <summary>
        /// Column order of the CanAuthenticate table. Every row written by WriteAuthCheckTable
        /// supplies the flag first and the message second, and the table definition uses this same
        /// array as its schema.
        /// </summary>
        private static readonly string[] AUTH_COLUMNS = new string[] { "authenticated", "error_message" };

        private ParameterOAuth2Token pOAuth2;

        private ParameterSimple pUserId;

        private ParameterSimple pPageId;

        private ParameterSimple pEventId;

        private ParameterSimple pObjectId;

        private ParameterSimple pStartDate;

        private ParameterSimple pMaxResults;

        private ParameterSimple pMaxFeedResults;

        private ParameterSimple pMaxAPICallsPerSecond;

        private ParameterSimple pObjectType;

        private ParameterSimple pPostId;

        /// <summary>
        /// Appended to the Type and UserInfo cache keys. Changing it means bodies saved under the
        /// old keys are no longer looked up.
        /// </summary>
        private const string CACHE_VERSION_POSTFIX = "_C2";

        private const int DEFAULT_MAX_ITEMS_PER_REQUEST = 100;

        private const eInputParameterMode DEFAULT_PARAMETER_MODE = eInputParameterMode.None;

        /// <summary>
        /// _oauth2 is chosen by PopulateTableSet from the Flow setting and also supplies the OAuth
        /// URLs for GetRequiredPermissions. _oauth2APIHelper performs each request with the token
        /// placed as a URL parameter. _callThrottler is waited on before every request.
        /// </summary>
        IOAuth2Implementation _oauth2;
        IOAuth2APIHelper _oauth2APIHelper;
        ICallThrottler _callThrottler;
        #endregion

        #region Properties

        /// <summary>
        /// Per-request copy of the parameter values. It is filled inside the validation callback in
        /// onRequestTable, so the rest of the request reads these fields rather than the shared
        /// parameter objects. Nullable fields hold whatever the CurrentValueAs helpers return.
        /// Later code treats null as not set: no since filter, no result limit, or the User type.
        /// </summary>
        private class Inputs
        {
            internal string accessToken;
            internal string userId;
            internal string pageId;
            internal string eventId;
            internal string objectId;
            internal string postId;
            internal DateTime? startDate;
            internal int? maxResults;
            internal int? maxFeedResults;
            internal int? maxAPICallsPerSecond;
            internal eObjectType? objectType;
        }
        #endregion

        #region Public Properties (Required)
        /// <summary>
        /// Used in the not-authenticated balloon and the exception message raised in
        /// onRequestTable.
        /// </summary>
        public override string Name
        {
            get { return "Garvovex Facebook Fan Pages Connector"; }
        }

        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:Facebook_fan_pages_connector"); }
        }

        public override string APIVersion
        {
            get
            {
                return "4.0";
            }
        }

        public override DateTime? SunsetDate
        {
            get { return new DateTime(2021, 11, 2); }
        }

        public override bool NeedCache
        {
            get { return true; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Builds the OAuth2 setup, the request helper, the parameters and the table definitions.
        /// It must run before any onRequestTable or GetRequiredPermissions call, since those use
        /// the fields assigned here.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            var scope = new string[] { "public_profile", "email" };
            // Stays null outside integrated mode, which leaves pMaxFeedResults with no Maximum. In
            // integrated mode, feed results are capped at 10000.
            int? maximumFeedSize = null;
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                maximumFeedSize = 10000;
            }
            // The Flow setting selects how the OAuth2 implementation is built. TokenInRedirect
            // needs only the client id, while CodeInRedirect also needs the client secret and the
            // redirect URL. Any other value, null included, falls to the default case and throws,
            // so no table gets defined.
            var flow = HostServices.Environment.ConnectorSettings.Get(ConnectorId, "Flow");
            string clientId;
            switch (flow)
            {
                case "TokenInRedirect":
                    clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
                    _oauth2 = new FacebookOAuth2Implementation(clientId, scope, HostServices.APICallTracker);
                    break;
                case "CodeInRedirect":
                    clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
                    var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
                    var redirectUrl = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);
                    _oauth2 = new FacebookOAuth2Implementation(false, clientId, clientSecret, redirectUrl, scope, HostServices.APICallTracker);
                    break;
                default:
                    throw new APIConnectorException(string.Format("Unknown OAuth flow type '{0}'.", flow), this);
            }
            // Both switch branches assign clientId before this point, so the throttler group is
            // keyed by the same client id as the OAuth2 app.
            _callThrottler = CreateCallThrottler(clientId);

            pOAuth2 = new ParameterOAuth2Token(_oauth2);
            // The helper sends the token as an access_token query parameter, and its retries use
            // strategies created by the FacebookRetryStrategy factory lambda.
            _oauth2APIHelper = HostServices.GetOAuth2APIHelperNoRefreshToken();
            _oauth2APIHelper.SetAccessTokenMode(eOAuth2AccessTokenPlacement.UrlParameter, "access_token");
            _oauth2APIHelper.UnderlyingHttpHelper.SetRetryStrategy(() => new FacebookRetryStrategy());

            pUserId = new ParameterSimple("userId")
            {
                Label = "User ID",
                Notes = "ID of the User",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.String
            };

            pPageId = new ParameterSimple("id")
            {
                OldKeys = new[] { "pageId" },
                Label = "Page ID",
                Notes = "ID of the page",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.String
            };

            pEventId = new ParameterSimple("eventId")
            {
                Label = "Event ID",
                Notes = "ID of the Event",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.String
            };

            pObjectId = new ParameterSimple("objectId")
            {
                Label = "Object ID",
                Notes = "ID of the object",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.String
            };

            pPostId = new ParameterSimple("postId")
            {
                Label = "Post ID",
                Notes = "ID of a post",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.String
            };

            // Dropdown limited to Auto, User and Page. The default, Auto, makes UserOrPage look up
            // a cached type before guessing User. This parameter is never added to additional URL
            // parameters.
            pObjectType = new ParameterSimple("objectType")
            {
                Label = "Object Type",
                Notes = "Currently supports User or Page",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Dropdown,
                DefaultValue = eObjectType.Auto.ToString(),
                InitialUIValue = eObjectType.Auto.ToString(),
                AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.Never
            };
            pObjectType.SetPossibleValues(eObjectType.Auto.ToString(), eObjectType.User.ToString(), eObjectType.Page.ToString());

            pStartDate = new ParameterSimple("startDate")
            {
                Label = "Start Date",
                Notes = "This will take into account both the created and updated dates.",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.Date
            };

            // Has no default, so CommentsForItem and CommentsAndRepliesForItem page through every
            // result unless a value is given.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max results",
                Notes = "Max number of results to return (total).",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.Integer,
                Minimum = 1,
            };

            // Feed's own limit, with a default of 1000. It is read separately from pMaxResults
            // into inputs.maxFeedResults.
            pMaxFeedResults = new ParameterSimple("maxResults", "maxFeedResults")
            {
                Label = "Max results",
                Notes = "Max number of results to return (total).",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.Integer,
                DefaultValue = "1000",
                Minimum = 1,
            };
            // Only applies the 10000 cap computed above; both conditions come from the same
            // integrated-mode check.
            if (HostServices.Environment.IsRunningIntegratedInSense && maximumFeedSize.HasValue)
            {
                pMaxFeedResults.Maximum = maximumFeedSize.Value;
            }

            pMaxAPICallsPerSecond = new ParameterSimple("maxAPICallsPerSecond")
            {
                Label = "Max API Calls/Second",
                Notes = "TODO",
                ParameterMode = eInputParameterMode.None,
                Type = eInputParameterType.Integer,
                Minimum = 0
            };

            // Marks this as the connection-check table, naming authenticated as the flag column,
            // true as its success value and error_message as the message column.
            tableSet.AddTableDefinition("CanAuthenticate")
              .SetIsConnectionCheckTable("authenticated", "true", "error_message")
              .AsRequired(pOAuth2)
              .SetSchema(AUTH_COLUMNS)
              .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // Hidden from the UI list; its rows come from the metadata request built in
            // onRequestTable.
            tableSet.AddTableDefinition("Type")
              .AsRequired(pOAuth2, pObjectId)
              .SetSchemaColumnsFixed(SELS_V3.TYPE)
              .SetDontShowInUIList()
              .SetNotes(
                  "Returns the type of an object. This uses the /{object-id}?metadata=1 endpoint of the Facebook Graph API (" + API_VERSION + ").");

            tableSet.AddTableDefinition("UserInfo")
              .AsRequired(pOAuth2, pUserId)
              .SetSchemaColumnsFixed(SELS_V3.USER_INFO)
              .SetNotes(
                  "Returns a single user. This uses the /'{user-id}' endpoint of the Facebook Graph API (" + API_VERSION + ").");

            tableSet.AddTableDefinition("Page").AsRequired(pOAuth2, pPageId)
              .SetSchemaColumnsFixed(SELS_V3.PAGE)
              .SetNotes(
                  "Returns a single page. This uses the /{page-id} endpoint of the Facebook Graph API (" + API_VERSION + ").");

            // Schemaless, and the only table that takes pObjectType. onRequestTable fills it by
            // trying one object type and switching to the other on a nonexisting field error.
            tableSet.AddTableDefinition("UserOrPage").AsRequired(pOAuth2, pObjectId)
              .SetSchemaless()
              .AsOptional(pObjectType)
              .SetNotes(
                  "Attempts to look up details for the object ID passed. If no type is specified it will first assume it is a user and fall back on a page.");

            // Only Feed takes pStartDate and pMaxFeedResults. Its rows also receive a pageId
            // column added by WriteLoopedTable.
            tableSet.AddTableDefinition("Feed").SetSchemaColumnsFixed(SELS_V3.FEED, eSchemaErrorMode.MergeErrors)
              .AsRequired(pOAuth2, pPageId).AsOptional(pStartDate, pMaxFeedResults)
              .SetNotes(
                  "Returns the feed of posts (including status updates) and links published by this page, or by others on this page. This uses the /{page-id}/feed endpoint of the Facebook Graph API (" + API_VERSION + ").");

            tableSet.AddTableDefinition("CommentsForItem").AsRequired(pOAuth2, pPostId)
              .SetSchemaColumnsFixed(SELS_V3.COMMENTSFORITEM, eSchemaErrorMode.MergeErrors)
              .AsOptional(pMaxResults)
              .SetNotes(
                  "Returns the comment objects for the object. This uses the {objectId}/comments endpoint of the Facebook Graph API (" + API_VERSION + ").");

            tableSet.AddTableDefinition("CommentsAndRepliesForItem").AsRequired(pOAuth2, pPostId)
              .SetSchemaColumnsFixed(SELS_V3.COMMENTS_AND_REPLIES_FOR_ITEM, eSchemaErrorMode.MergeErrors)
              .AsOptional(pMaxResults)
              .SetNotes(
                  "Returns the comment objects for the object including comment replies. This uses the {objectId}/comments endpoint of the Facebook Graph API (" + API_VERSION + ").");

            // Applies to linked tables too, not only the definitions added above.
            foreach (var table in tableSet.TablesAndLinkedTables)
            {
                table.SupportAsyncRequests = false;
            }
        }

        /// <summary>
        /// Handles one table request in a fixed order: map the User alias, snapshot the parameters,
        /// check for a token, then dispatch by table name. An unknown name throws
        /// APIConnectorUnsupportedTableException.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var inputs = new Inputs();

            if (r.TableName == "User")
            {
                // For some reason on the QMC side the table "UserInfo" gets converted back to "User" despite the two tables' names never clashing
                r.TableName = "UserInfo";
            }

            // Parameter values are validated and read inside this callback. They are copied into
            // inputs so the code below does not touch the shared parameter objects again.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.accessToken = pOAuth2.access_token;
                inputs.userId = pUserId.CurrentValue;
                inputs.pageId = pPageId.CurrentValue;
                inputs.eventId = pEventId.CurrentValue;
                inputs.objectId = pObjectId.CurrentValue;

                inputs.startDate = pStartDate.CurrentValueAsDate();
                inputs.maxResults = pMaxResults.CurrentValueAsInt();
                inputs.maxFeedResults = pMaxFeedResults.CurrentValueAsInt();
                inputs.maxAPICallsPerSecond = pMaxAPICallsPerSecond.CurrentValueAsInt();
                inputs.objectType = pObjectType.CurrentValueAsEnum<eObjectType>();
                inputs.postId = pPostId.CurrentValue;

            });

            // Only tables that require pOAuth2 are checked. Without a token, the user sees a
            // balloon, and every such table except CanAuthenticate (matched by EXT_AreSameLetters)
            // then throws. CanAuthenticate continues and writes a false row with a reason.
            if (string.IsNullOrEmpty(inputs.accessToken) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon(this.Name + " not authenticated.");

                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                {
                    throw new APIConnectorException("No access_token found for " + this.Name, this);
                }
            }

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, inputs.accessToken);
                    break;
                case "Type":
                    // metadata=1 with fields=metadata.fields(type) asks only for the object's
                    // type. The response body is cached per object id under Type_ plus the id.
                    var typeUrl = API_ROOT + inputs.objectId + "?metadata=1&fields=metadata.fields(type)";
                    WriteSingleTableWithCache(true, eHTTPMethod.GET, typeUrl, inputs, r, "//DATA", SELS_V3.TYPE, "Type_" + inputs.objectId + CACHE_VERSION_POSTFIX);
                    break;
                case "UserInfo":
                    {
                        // Cached under User_ plus the user id, so a repeat request for the same
                        // user within twelve hours reuses the stored body without a call.
                        var userInfoUrl = AddParam(API_ROOT + inputs.userId, "fields", "id,first_name,install_type,installed,is_verified,last_name,middle_name,name,name_format,picture");
                        WriteSingleTableWithCache(true, eHTTPMethod.GET, userInfoUrl, inputs, r, "//DATA", SELS_V3.USER_INFO, "User_" + inputs.userId + CACHE_VERSION_POSTFIX);
                        break;
                    }
                case "Page":
                    {
                        // Page has no cache key, so every request calls the API.
                        var userInfoUrl = API_ROOT + inputs.pageId + "?fields=id,about,category,company_overview,description,founded,general_info,link,mission,name,products,username,website,fan_count,picture,talking_about_count";
                        WriteSingleTable(true, eHTTPMethod.GET, userInfoUrl, inputs, r, "//DATA", SELS_V3.PAGE);
                        break;
                    }
                case "UserOrPage":
                    {
                        // A null type is treated as User, which skips the cache lookup; only Auto
                        // reads the cached type.
                        var type = inputs.objectType ?? eObjectType.User;
                        // This entry holds just the type name (User or Page) learned for this id,
                        // not a response body.
                        var cacheFileName = "ObjectType_" + inputs.objectId;
                        var fetchedFromFileCache = false;
                        if (type == eObjectType.Auto)
                        {
                            Cache.DeleteCacheItemIfOlderThan(cacheFileName, MAX_CACHE_AGE);
                            var cachedType = Cache.GetFromCache(cacheFileName);
                            if (!string.IsNullOrWhiteSpace(cachedType))
                            {
                                // Parse ignores case. It runs before the try below, so a cached
                                // value that is not a member name throws straight out of the
                                // request.
                                type = (eObjectType)Enum.Parse(typeof(eObjectType), cachedType, true);
                                fetchedFromFileCache = true;
                            }
                            else
                            {
                                // Start with user
                                type = eObjectType.User;
                            }
                        }
                        // The lambda captures the variable type rather than its current value.
                        // After the swap in the catch block, the retried rows are therefore
                        // stamped with the new type.
                        Action<DataTable> dtProcessor = (dt) => DataHelper.SetAllRowValues(dt, "type", type.ToString());
                        // User and Page lookups request different field lists on the same object
                        // id; any type other than User takes the page list.
                        Func<eObjectType, string> getCallUrl = t =>
                        {
                            if (t == eObjectType.User)
                            {
                                var userInfoUrl = AddParam(API_ROOT + inputs.objectId, "fields", "id,about,email,name,picture");
                                return userInfoUrl;
                            }
                            else
                            {
                                var pageInfoUrl = AddParam(API_ROOT + inputs.objectId, "fields", "id,about,founded,link,name,picture");
                                return pageInfoUrl;
                            }
                        };
                        // The first attempt runs with handleError false, so a failure reaches the
                        // catch below instead of being written as an error row. On success, the
                        // type is saved unless it came from the cache, so explicitly chosen types
                        // are recorded too.
                        try
                        {
                            var callUrl = getCallUrl(type);
                            WriteSingleTable(false, eHTTPMethod.GET, callUrl, inputs, r, "//DATA", SELS_V3.USER_OR_PAGE, dtProcessor);
                            if (!fetchedFromFileCache)
                            {
                                Cache.SaveToCache(cacheFileName, type.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            // Only an error whose summary mentions nonexisting field triggers a
                            // retry with the other type. For example, Auto with nothing cached
                            // tries User first; if that fails this way, the Page request is sent
                            // and Page is cached on success.
                            var details = WebExceptionDetails.FindAndParseWebException(e);
                            if (details != null && details.GetAsSummaryString(", ", false).Contains("nonexisting field"))
                            {
                                // Swap types and try again...
                                if (type == eObjectType.Page)
                                {
                                    type = eObjectType.User;
                                }
                                else
                                {
                                    type = eObjectType.Page;
                                }
                                var callUrl = getCallUrl(type);
                                // The retry handles its own errors and returns true when it wrote
                                // an error row, so the type is saved only when this second attempt
                                // succeeded.
                                var tryingOtherTypeWriteResult = WriteSingleTable(true, eHTTPMethod.GET, callUrl, inputs, r, "//DATA", SELS_V3.USER_OR_PAGE, dtProcessor);
                                if (!fetchedFromFileCache && !tryingOtherTypeWriteResult)
                                {
                                    Cache.SaveToCache(cacheFileName, type.ToString());
                                }
                            }
                            else
                            {
                                // Any other failure writes an error table in the USER_OR_PAGE
                                // schema. Its status holds the exception message, plus the
                                // response body when a web exception was found, and the type is
                                // not cached.
                                using (var dt = DataHelper.CreateDataTable(SELS_V3.USER_OR_PAGE, true))
                                {
                                    string errorMessage = e.Message;
                                    if (details != null)
                                    {
                                        errorMessage += (" (" + details.ResponseBody + ")");
                                    }
                                    DataHelper.SetAllRowValues(dt, "status", errorMessage);
                                    r.WriteSingle(dt);
                                }
                            }
                        }
                        break;
                    }
                case "Feed":
                    {
                        // The likes, comments and reactions fields use summary(true).limit(0),
                        // which requests their totals without any individual items.
                        var url = API_ROOT + inputs.pageId + "/feed?fields=created_time,from,message,picture,shares,status_type,to,updated_time,likes.summary(true).limit(0),comments.summary(true).limit(0),reactions.summary(true).limit(0)";
                        if (inputs.startDate.HasValue)
                        {
                            // since takes Unix time, so startDate is converted. The URL already
                            // has a query string, so AddParam appends with an ampersand.
                            url = AddParam(url, "since", UnixTime.ConvertToUnixTime(inputs.startDate.Value).ToString());
                        }
                        // Every feed row also gets a pageId column holding the requested page id.
                        WriteLoopedTable(url, inputs, inputs.maxFeedResults, r, "//DATA/data", SELS_V3.FEED, new LinkedField { FieldName = "pageId", FieldValue = inputs.pageId });
                        break;
                    }
                case "CommentsForItem":
                    {
                        // filter=toplevel keeps only top-level comments. The stream filter in the
                        // next case also includes replies and adds parent to the fields.
                        var url = API_ROOT + inputs.postId + "/comments?filter=toplevel&fields=created_time,message,comment_count,like_count";
                        WriteLoopedTable(url, inputs, inputs.maxResults, r, "//DATA/data", SELS_V3.COMMENTSFORITEM, null);
                        break;
                    }
                case "CommentsAndRepliesForItem":
                    {
                        var url = API_ROOT + inputs.postId + "/comments?filter=stream&fields=created_time,from,message,parent,comment_count,like_count";
                        WriteLoopedTable(url, inputs, inputs.maxResults, r, "//DATA/data", SELS_V3.COMMENTS_AND_REPLIES_FOR_ITEM, null);
                        break;
                    }
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Always writes exactly one row and never rethrows. The row is true with NA when /me
        /// returns an id. It is false when there is no token, when the response lacks DATA/id, or
        /// when the call throws; in the last case the message is the response body if one exists,
        /// otherwise the exception message.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string access_token)
        {
            using (var dt = DataHelper.CreateEmptyDataTable(AUTH_COLUMNS))
            {
                try
                {
                    if (string.IsNullOrEmpty(access_token))
                    {
                        dt.Rows.Add(new[] { "false", "No access token found." });
                    }
                    else
                    {
                        var url = API_ROOT + "me";
                        var response = MakeRequest(eHTTPMethod.GET, url, access_token, r.TableName);
                        var responseBody = response.ReadString();
                        var responseXml = DataHelper.ConvertJsonToXml(responseBody);
                        // The selectors here and elsewhere read the converted JSON under a DATA
                        // root, so the authenticated user's id sits at DATA/id.
                        var id = responseXml.SelectSingleNode("DATA/id");
                        if (id == null)
                        {
                            dt.Rows.Add(new[] { "false", "Could not find authenticated user's id in response (" + responseBody + ")." });
                        }
                        else
                        {
                            dt.Rows.Add(new[] { "true", "NA" });
                        }
                    }
                }
                catch (Exception e)
                {
                    var details = WebExceptionDetails.FindAndParseWebException(e);
                    if (details != null && !string.IsNullOrEmpty(details.ResponseBody))
                    {
                        dt.Rows.Add(new[] { "false", details.ResponseBody });
                    }
                    else
                    {
                        dt.Rows.Add(new[] { "false", e.Message });
                    }
                }
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Writes without a cache or any row processing.
        /// </summary>
        private bool WriteSingleTable(bool handleError, eHTTPMethod method, string url, Inputs i, RequestPackage r, string nodeSelector, IList<Selector> sels)
        {
            return writeSingleTable(handleError, method, url, i, r, nodeSelector, sels, cacheKey: null);
        }

        private bool WriteSingleTable(bool handleError, eHTTPMethod method, string url, Inputs i, RequestPackage r, string nodeSelector, IList<Selector> sels, Action<DataTable> dtProcessor)
        {
            return writeSingleTable(handleError, method, url, i, r, nodeSelector, sels, cacheKey: null, dtProcessor: dtProcessor);
        }

        /// <summary>
        /// Reads and stores the raw response body under cacheKey instead of calling the API on
        /// every request.
        /// </summary>
        private bool WriteSingleTableWithCache(bool handleError, eHTTPMethod method, string url, Inputs i, RequestPackage r, string nodeSelector, IList<Selector> sels, string cacheKey)
        {
            return writeSingleTable(handleError, method, url, i, r, nodeSelector, sels, cacheKey);
        }

        /// <summary>
        /// Shared body of the three overloads. Returns false when rows were written normally and
        /// true when an error was caught and written as an error table. With handleError false, the
        /// exception is rethrown instead, and nothing is written for the failed call.
        /// </summary>
        private bool writeSingleTable(bool handleError, eHTTPMethod method, string url, Inputs i, RequestPackage r, string nodeSelector, IList<Selector> sels, string cacheKey, Action<DataTable> dtProcessor = null)
        {
            try
            {
                var responseBody = "";
                bool fetchedFromFileCache = false;
                // A null, empty or whitespace cacheKey turns caching off, both here and when
                // saving below.
                if (!string.IsNullOrWhiteSpace(cacheKey))
                {
                    // Stale entries are removed first, so the read below only returns a body
                    // younger than MAX_CACHE_AGE.
                    Cache.DeleteCacheItemIfOlderThan(cacheKey, MAX_CACHE_AGE);
                    responseBody = Cache.GetFromCache(cacheKey);
                }
                // A cached body that is empty or whitespace counts as a miss, so the request is
                // sent.
                if (string.IsNullOrWhiteSpace(responseBody))
                {
                    var response = MakeRequest(method, url, i.accessToken, r.TableName);
                    responseBody = response.ReadString();
                }
                else
                {
                    fetchedFromFileCache = true;
                }
                var responseXml = DataHelper.ConvertJsonToXml(responseBody);
                var nodes = responseXml.SafeSelectNodes(nodeSelector);
                using (var dt = DataHelper.ConvertToDataTable(nodes, sels))
                {
                    // dtProcessor runs before the status column is set. It can fill extra columns
                    // such as type, but any status it sets is overwritten with OK.
                    if (dtProcessor != null)
                    {
                        dtProcessor.Invoke(dt);
                    }
                    DataHelper.SetAllRowValues(dt, "status", "OK");
                    r.WriteSingle(dt);
                }
                // Saving happens only after the table was written, so a body that fails conversion
                // is never cached. A body read from the cache is not saved again.
                if (!fetchedFromFileCache && !string.IsNullOrWhiteSpace(cacheKey))
                {
                    Cache.SaveToCache(cacheKey, responseBody);
                }
                return false;
            }
            catch (Exception e)
            {
                if (!handleError)
                {
                    throw;
                }
                // The error table follows sels. Its status carries the exception message, plus the
                // response body when one was parsed.
                using (var dt = DataHelper.CreateDataTable(sels, true))
                {
                    string errorMessage = e.Message;
                    var details = WebExceptionDetails.FindAndParseWebException(e);
                    if (details != null && !string.IsNullOrEmpty(details.ResponseBody))
                    {
                        errorMessage += (" (" + details.ResponseBody + ")");
                    }
                    DataHelper.SetAllRowValues(dt, "status", errorMessage);
                    r.WriteSingle(dt);
                }
                return true;
            }
        }

        /// <summary>
        /// A constant column added to every row of a looped table, such as pageId for Feed rows.
        /// </summary>
        private class LinkedField
        {
            public string FieldName;
            public string FieldValue;
        }

        /// <summary>
        /// Auto means use the cached type, or else try User and fall back on Page.
        /// </summary>
        private enum eObjectType
        {
            Auto, User, Page
        }

        /// <summary>
        /// Follows paging/next links from url and writes each page as it arrives. It stops when
        /// there is no next link, a page adds no rows, the request is cancelled or maxResults rows
        /// have been written. A null maxResults means no limit.
        /// </summary>
        private void WriteLoopedTable(string url, Inputs i, int? maxResults, RequestPackage r, string nodeSelector, IList<Selector> sels, LinkedField linkedField = null)
        {
            var count = 0;
            var page = 0;
            string paginationUrl = url;
            // Nodes from every page pass through this one tracker, and only the nodes it returns
            // from GetUniques are counted or written.
            IDuplicateXmlNodeTracker duplicateTracker = new DuplicateXmlNodeTracker();
            while (paginationUrl != null && (!maxResults.HasValue || count < maxResults.Value))
            {
                page++;
                var response = MakeRequest(eHTTPMethod.GET, paginationUrl, i.accessToken, r.TableName, page);
                var responseBody = response.ReadString();
                // Cancellation is checked after the response arrives, so a page fetched after a
                // cancel is dropped unwritten.
                if (r.Progress.Cancelled)
                {
                    break;
                }
                var responseXml = DataHelper.ConvertJsonToXml(responseBody);

                // For simplicity's sake we will just slice off the last items. Getting it to just stop pulling new pages at the right time would be tricky and not really worth it.
                var nodes = responseXml.SafeSelectNodes(nodeSelector);
                var uniqueNodes = duplicateTracker.GetUniques(nodes);
                var numberOfUniqueNodes = uniqueNodes.Count;
                if (maxResults.HasValue)
                {
                    // Trims the last page so the total never exceeds maxResults. For example,
                    // maxResults 250 with 100 items per page writes 100, 100, then min(100, 250 -
                    // 200) = 50; count reaches 250 and the loop ends.
                    numberOfUniqueNodes = Math.Min(numberOfUniqueNodes, maxResults.Value - count);
                }
                List<XmlNode> slicedNodes = new List<XmlNode>();
                for (var index = 0; index < numberOfUniqueNodes; index++)
                {
                    slicedNodes.Add(uniqueNodes[index]);
                }
                count += slicedNodes.Count;
                if (maxResults.HasValue)
                {
                    // Without a limit, the progress total is 0 and only the running count is
                    // shown.
                    r.Progress.Set(maxResults.Value, count, string.Format("Retrieving page {0} of results ({1} of {2})", page, count, maxResults.Value));
                }
                else
                {
                    r.Progress.Set(0, count, string.Format("Retrieving page {0} of results ({1})", page, count));
                }
                using (var dt = DataHelper.ConvertToDataTable(slicedNodes, sels))
                {
                    if (linkedField != null)
                    {
                        // The linked column is inserted at position 0 if missing, so it becomes
                        // the first column.
                        if (!dt.Columns.Contains(linkedField.FieldName))
                        {
                            dt.Columns.Add(linkedField.FieldName).SetOrdinal(0);
                        }
                        DataHelper.SetAllRowValues(dt, linkedField.FieldName, linkedField.FieldValue);
                    }
                    r.Write(dt);
                }
                // A page with no new rows stops the loop even when a next link exists. This also
                // ends paging if every node on a page was already seen.
                if (slicedNodes.Count == 0 || r.Progress.Cancelled)
                {
                    // No more rows or cancelled
                    break;
                }
                // Cleared first, so a missing or empty paging/next node ends the loop. A next link
                // that is present is used as the request URL exactly as given.
                paginationUrl = null;
                var nextNode = responseXml.SelectSingleNode("//paging/next");
                if (nextNode != null && !string.IsNullOrEmpty(nextNode.InnerText))
                {
                    paginationUrl = nextNode.InnerText;
                }
            }
        }

        /// <summary>
        /// Appends name=value, using ? when the URL has no query string yet and &amp; otherwise.
        /// For example, AddParam(API_ROOT + "42", "fields", "id") gives API_ROOT + "42?fields=id".
        /// The value is appended as given.
        /// </summary>
        private string AddParam(string url, string paramName, string paramValue)
        {
            if (url.Contains("?"))
            {
                return url + "&" + paramName + "=" + paramValue;
            }
            else
            {
                return url + "?" + paramName + "=" + paramValue;
            }
        }

        private ICallThrottler CreateCallThrottler(string clientId)
        {
            // Determining whether your site has exceeded its call limits: A site can see its call count as a percentage of its allowed limit via the X-Site-Usage header. Header information provided includes X-Site-Usage: {"call_count":28,"total_time":15,"total_cputime":12,"type":"ads_management"}.
            string callThrottlerGroupName = "throttler-" + Util.Sha1HashNotSecure(clientId);
            return base.GetCallThrottler(callThrottlerGroupName, (int)(200));
        }

        /// <summary>
        /// Blocks on the throttler before each call, then sends the request with tracking info
        /// naming the table and page. The page number is -1 when none is given. Exceptions are
        /// rethrown unchanged after FindAndParseWebException runs on them.
        /// </summary>
        private IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string url, string access_token, string tableName, int? currentPage = default(int?))
        {
            try
            {
                _callThrottler.Wait();
                return _oauth2APIHelper.RequestWithAccessToken(method, url, access_token,
                    TrackingInfo.TableAndPage(tableName, (currentPage.HasValue) ? currentPage.GetValueOrDefault() : -1));
            }
            catch (Exception e)
            {
                WebExceptionDetails.FindAndParseWebException(e);
                throw;
            }
        }

        /// <summary>
        /// For a timestamp column of a table listed in SELS_V3.TableToSelector, returns three extra
        /// field expressions. The timestamp joins characters 1 to 10 with the 8 characters starting
        /// at position 12, skipping the separator at 11. The date is the part before T, and the
        /// time is the part after it. Any other column gets null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (SELS_V3.TableToSelector.ContainsKey(tableName) && SELS_V3.TableToSelector[tableName].SingleOrDefault((x) => (x.Name == columnName && x.Type == eDataType.Timestamp)) != null)
            {
                return new[]
                    {
                        GetAdditionalFieldsHelper.Timestamp("mid(" + columnName + ", 1, 10) & mid(" + columnName + ", 12, 8)", "YYYY-MM-DDhh:mm:ss", qualifier, columnName),
                        GetAdditionalFieldsHelper.Date("subfield(" + columnName + ", 'T', 1)", "YYYY-MM-DD", qualifier, columnName),
                        GetAdditionalFieldsHelper.Time("subfield(" + columnName + ", 'T', 2)", "hh:mm:ss+0000", qualifier, columnName)
                    };
            }
            return null;
        }

        /// <summary>
        /// Lists the distinct OAuth URLs of the chosen implementation plus API_ROOT. It needs
        /// PopulateTableSet to have set _oauth2 first.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray())
              .AddIfNotPresent(API_ROOT);
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Change Log", "https://developers.facebook.com/docs/apps/changelog", "");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://developers.facebook.com/docs/graph-api/using-graph-api/", "");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("Status dashboard", "https://developers.facebook.com/status/dashboard/", "");
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single("https://www.facebook.com/settings?tab=applications");
        }

        public override string GetRSSFeedForAPI()
        {
            return null;
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Facebook Platform Policy", "https://developers.facebook.com/policy/", "");
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Enterprise;
        }

        public override string LefAttributeName
        {
            get
            {
                return "FACEBOOKFANPAGES";
            }
        }
        #endregion
    }
}
