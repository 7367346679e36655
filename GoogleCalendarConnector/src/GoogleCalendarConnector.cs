namespace GoogleCalendarConnector
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using APIConnectorInterfaces;
    using APIConnectorInterfaces.Exceptions;
    using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
    using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
    using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
    using APIConnectorInterfaces.Interfaces.Connector_Services;
    using APIConnectorInterfaces.Interfaces;
    using APIConnectorInterfaces.Tables_and_Data;
    using APIConnectorInterfaces.Tables_and_Data.Parameters;

    /// <summary>Google Calendar Connector</summary>
    public class GoogleCalendarConnector : APIConnectorBase
    {
        private const int MAX_CALLS_PER_SECOND = 5;
        private const string VERSION = "v3";
        private const string API_ROOT = @"https://www.googleapis.com/calendar/v3";
        /// <summary>
        /// These names must match the column names that the selectors produce. A column missing
        /// from this list gets no date, time or timestamp fields.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string> { "created", "updated", "start_dateTime", "end_dateTime" };
        private readonly int msBetweenReqs = Helpers.Throttling.MsFromMaxCallsPerSecond(MAX_CALLS_PER_SECOND);
        private ParameterSimple pCalendarId;
        private ParameterSimple pEventId;
        private IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper;
        private ParameterOAuth2Token pOAuth2;
        private GoogleOAuth2Implementation _oauth2Implementation;

        /// <summary>Gets the description</summary>
        public override string Name => "Garvovex Google Calendar Connector";

        /// <summary>Gets the Help URL for this connector.</summary>
        public override string HelpUrl => ConvertHelpIdToURL("helpid:Google_calendar_connector");

        /// <summary>Gets the API version</summary>
        public override string APIVersion => VERSION;

        /// <summary>Populates a table set with the tables and parameters this connector supports.</summary>
        /// <param name="ts">Tableset to populate.</param>
        protected override void PopulateTableSet(TableSet ts)
        {
            var cid = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var cs = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            var ru = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);

            // The scope is read-only calendar access plus email and profile. Any table that needs
            // write access would need a wider scope and a fresh sign-in.
            _oauth2Implementation = new GoogleOAuth2Implementation(cid, cs, ru, "email profile https://www.googleapis.com/auth/calendar.readonly", HostServices.APICallTracker, true);
            pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);
            _oauth2APIHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
            pCalendarId = new ParameterSimple("calendarId") { Label = "Calendar ID", Type = eInputParameterType.Fixed };
            pEventId = new ParameterSimple("eventId") { Label = "Event ID", Type = eInputParameterType.Fixed };
            // CanAuthenticate doubles as the connection-check table. Its notes list the revoke
            // URLs returned by GetRevokeAccessUrlList.
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable).SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema).AsRequired(pOAuth2).SetNotes(
                CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            ts.AddTableDefinition("CalendarList").AsRequired(pOAuth2).SetNotes("The collection of calendars in the user's calendar list.");
            ts.AddTableDefinition("Events").AsRequired(pOAuth2, pCalendarId).SetNotes("Returns a list of events.");
            ts.AddTableDefinition("EventAttendees").AsRequired(pOAuth2, pCalendarId, pEventId).SetNotes("Returns a list of attendees for an event.");
        }

        /// <summary>
        /// This method is called by a request package to post a request for a part of a table.
        /// </summary>
        /// <param name="r">Package to process.</param>
        /// <exception cref="APIConnectorException">If no refresh_token present for OAuth2 authorisation</exception>
        /// <exception cref="APIConnectorUnsupportedTableException">If tablename is unsupported</exception>
        protected override void onRequestTable(RequestPackage r)
        {
            Inputs i = new Inputs();

            // The inputs are copied out inside the thread-safe callback so this request works on a
            // stable snapshot of the parameter values even if other requests change them
            // afterwards.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.refresh_token = pOAuth2.refresh_token;
                i.calId = pCalendarId.CurrentValue;
                i.eventId = pEventId.CurrentValue;
            });

            // The check applies only to tables that declare the OAuth2 parameter. CanAuthenticate
            // still runs without a token so that it can report the unauthenticated state, while
            // every other table throws.
            if (string.IsNullOrEmpty(i.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                {
                    throw new APIConnectorException("No refresh_token found for " + Name, this);
                }
            }

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    r.WriteSingle(_oauth2Implementation.GetAuthCheckTable(i.refresh_token, DataHelper, Logger));
                    break;
                case "CalendarList":
                    WriteTable(
                        r,
                        i,
                        API_ROOT + "/users/me/calendarList",
                        250,
                        SELS.CALENDAR);
                    break;
                case "Events":
                    // The calendar ID is URL-encoded because it is placed inside a path segment.
                    string calId = Helpers.Web.UrlEncode(i.calId);
                    WriteTable(
                        r,
                        i,
                        API_ROOT + "/calendars/" + calId + "/events",
                        2500,
                        SELS.EVENTS);
                    break;
                case "EventAttendees":
                    WriteEventAttendees(r, i);
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Downloads every page of a list endpoint and writes each page as it arrives, so memory
        /// holds one page at a time. The loop ends when a response carries no nextPageToken.
        /// </summary>
        private void WriteTable(RequestPackage r, Inputs i, string endpoint, int pageSize, List<Sels.Selector> SELS)
        {

            bool stopAfterFirstPage = false;

            // In a preview run inside Sense only one page is fetched, and it is shrunk to the
            // preview row limit. For example, a limit of 100 against a page size of 250 gives
            // maxResults=100 and no follow-up request.
            if (r.Environment == eEnvironment.eePreview && HostServices.Environment.IsRunningIntegratedInSense)
            {
                pageSize = Math.Min(CONSTS.SENSE_PREVIEW_ROW_LIMIT, pageSize);
                stopAfterFirstPage = true;
            }

            var url = $"{endpoint}?maxResults={pageSize}";
            bool notDone = true;
            
            var pageNum = 0;
            while (notDone)
            {
                pageNum++;
                // Every page request waits on the per-user throttler, not just the first one, so
                // long pagings stay within MAX_CALLS_PER_SECOND.
                GetCallThrottler(i).Wait();
                r.Progress.Set(0, 0, $"Downloading page {pageNum}");
                var response = _oauth2APIHelper.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.TableAndPage(r.TableName, pageNum));

                var xml = DataHelper.ConvertJsonToXml(response.ReadString(), null);

                IList<System.Xml.XmlNode> items = xml.SafeSelectNodes("DATA/items");

                // A cancel is checked after the page has been fetched but before it is written, so
                // the rows of the last fetched page are dropped rather than half written.
                if (r.Progress.Cancelled)
                {
                    return;
                }

                using (var dt = DataHelper.ConvertToDataTable(items, SELS))
                {
                    r.Write(dt);
                }


                // See https://developers.google.com/google-apps/calendar/v3/pagination
                notDone = false;
                string nextPageToken = xml.SelectSingleNode("DATA/nextPageToken")?.InnerText;

                if (nextPageToken != null && !stopAfterFirstPage)
                {
                    // Each next-page URL is rebuilt from the endpoint rather than appended to the
                    // previous URL, so only one pageToken is ever present.
                    url = $"{endpoint}?maxResults={pageSize}&pageToken={nextPageToken}";
                    notDone = true;
                }
            }
        }

        /// <summary>
        /// Attendees are embedded in a single event resource, so this table makes one unpaged
        /// request and writes its result with WriteSingle.
        /// </summary>
        private void WriteEventAttendees(RequestPackage r, Inputs i)
        {
            var url = API_ROOT + "/calendars/" + Helpers.Web.UrlEncode(i.calId) + "/events/" + i.eventId;
            GetCallThrottler(i).Wait();
            var response = _oauth2APIHelper.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName));
            var xml = DataHelper.ConvertJsonToXml(response.ReadString(), null);
            IList<System.Xml.XmlNode> items = xml.SafeSelectNodes("DATA/attendees");
            using (var dt = DataHelper.ConvertToDataTable(items, SELS.EVENT_ATTENDEES))
            {
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// The throttler key is derived from the refresh token, so calls are paced per signed-in
        /// user and are shared by every job that uses the same token. An empty token gives every
        /// unauthenticated caller the same key.
        /// </summary>
        private ICallThrottler GetCallThrottler(Inputs i)
        {
            //  Use a hash of the refresh token as a throttling key (we mustn't include secrets in logged info).
            string throttlingKey = "throttler-" + Helpers.Security.Hash(i.refresh_token);

            //  Use a global throttler that is shared across sync jobs.
            ICallThrottler throttler = base.GetCallThrottler(throttlingKey, msBetweenReqs);

            return throttler;
        }

        private class Inputs
        {
            internal string refresh_token;
            internal string calId;
            internal string eventId;
        }

        /// <summary>
        /// See https://developers.google.com/google-apps/calendar/v3/reference/#Timestamps
        /// </summary>
        /// <param name="tableName">Name of source table</param>
        /// <param name="columnName">Column being converted</param>
        /// <param name="qualifier">Treat as date/time/timestamp/pk/fk</param>
        /// <returns>sql aggregations to apply</returns>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // The API returns these columns as text in the form YYYY-MM-DDThh:mm:ss. left(col, 10)
            // takes the YYYY-MM-DD part, and mid(col, 12, 8) skips the 'T' at position 11 to take
            // the eight characters hh:mm:ss.
            if (DATE_COLS.Contains(columnName))
            {
                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }

            // Null means the column gets no extra derived fields.
            return null;
        }

        /// <summary>Determine which permissions this connector requires when using the UserDelegation authentication type</summary>
        /// <returns>a list of URLs that the connector requires for proper functioning.</returns>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            // The API root is added with a trailing slash so the permission covers every endpoint
            // path under it.
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray()).AddIfNotPresent(API_ROOT + "/");
        }

        /// <summary>Gets a link with a description of the API status including scheduled downtimes.</summary>
        /// <returns>Link with a description of the API status including scheduled downtimes.</returns>
        /// <remarks>
        /// If an API does not have a status page return null.
        /// If an API has a status page return multiple links, the first one will be shown against the "API Status" button, the remaining will be shown as a larger paragraph of text.
        /// </remarks>
        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("Google Apps Status Dashboard", "http://www.google.com/appsstatus", "");
        }

        /// <summary>Returns a link to the API Documentation.</summary>
        /// <returns>Link to the API API Documentation.</returns>
        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("Google Calendar API Docs", "https://developers.google.com/google-apps/calendar/", "");
        }

        /// <summary>Returns a link to the API Terms of Service.</summary>
        /// <returns>Link to the API Terms of Service.</returns>
        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Google Calendar API Terms of Service", "https://developers.google.com/google-apps/calendar/terms", "");
        }

        /// <summary>
        /// Get the list of URLs that should be appended to the Revoke Access button to allow users to revoke connector access
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
            => UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);

        /// <summary>
        /// Flag to indicate if this connector provides free datasources or premium, 
        /// if a connector has a premium price band then any corresponding app in the environment should not 
        /// contain or store data from the datasource(s).  Providing the ability to create dashboards from the data.
        /// </summary>
        public override ePriceBand GetPriceBand() => ePriceBand.eStandard;
    }
}
