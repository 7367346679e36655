using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace StravaConnector
{
	public class StravaConnector : APIConnectorBase
	{
		private const 		 int    MaxCallsPerMinute = 40;
		/// <summary>
		/// This spacing between requests comes from MaxCallsPerMinute, so change the constant
		/// rather than this field.
		/// </summary>
		private readonly 	 int    _msBetweenReqs    = Helpers.Throttling.MsFromMaxCallsPerMinute(MaxCallsPerMinute);
		
		private static readonly string API_URL_ROOT  = "https://www.strava.com/api/v3";
		private static readonly int    PageSize      = 200;

		private ParameterSimple 						_pRouteId;
		private ParameterSimple 						_pGearId;
		private ParameterSimple 						_pSegmentId;
		private ParameterSimple 						_pClubId;
		private ParameterOAuth2Token 					_pOauthToken;
		
		private IOAuth2ImplementationRefreshToken 		_oauth2;
		private IOAuth2WithRefreshTokenAPIHelper  		_httpApi;
		private ICallThrottler 							_callThrottler;

		#region Connector Setup Methods

		/// <summary>
		/// Should return the version of the API being targeted (i.e. "v1", "v3")
		/// </summary>
		public override string APIVersion         => "v3";

		/// <summary>
		/// Should return the name of the connector (e.g. "Garvovex Facebook Connector"). This will be used to name the connector in Garvovex Sense
		/// </summary>
		public override string Name               => "Garvovex Strava Connector";

		/// <summary>
		/// Should return the url of the help file (helpid:xyz) describing the connector
		/// </summary>
		public override string HelpUrl            => ConvertHelpIdToURL("helpid:Strava_connector");

		protected override void PopulateTableSet( TableSet ts )
		{
			//Implementation of IOAuth2Implementation used to generate OAuth 2 dialog urls and exchange authorisation_codes for access_token 
			//with Strava. A client_id and client_secret are mandatory in this case, but are provided automatically.
			string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
			string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
			// The OAuth object has to exist before the API helper, the token parameter and the
			// throttler, because each of those depends on it or on the client id.
			_oauth2 = new StravaOAuth2(clientId, clientSecret, HostServices.APICallTracker);

			//Create a new IOAuth2API instance to perform the API calls and automatically refresh tokens
			_httpApi = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2);

			//Create input parameter, used to pass in the authentication token and perform validation
			_pOauthToken = new ParameterOAuth2Token(_oauth2);

			//Create a call throttler to control the calls to the Strava API. This call throttler stores a timestamp in 
			//shared memory, so if multiple connector instances are running, they will all be throttled.
			_callThrottler = CreateCallThrottler(clientId);

			//Create input parameters
			_pRouteId = new ParameterSimple("routeId")
			{
				Label = "Route ID",
				Type = eInputParameterType.Optional,
				Notes = "The route id is used to retrieve data about a specific route."
			};
			// Route and segment ids are numeric. Gear and club ids use the alphanumeric rule
			// because gear ids carry a letter prefix.
			_pRouteId.AddValidationRule( new LengthValidationRule(50) );
			_pRouteId.AddValidationRule( new NumericValidationRule() );

			_pGearId = new ParameterSimple("gearId")
			{
				Label = "Gear ID",
				Type = eInputParameterType.Optional,
				Notes = "The id of a specific item of gear. The requesting athlete must own the gear. At this time it is not possible to view just anyone’s gear type and usage." +
						"Note: For bike gear id starts with 'b' and for shoes it starts with 'g'. Example, bike id is 'b1234567'. " +
						"Gear ids can be found in the Athlete table."
			};
			_pGearId.AddValidationRule( new LengthValidationRule(50) );
			_pGearId.AddValidationRule( new AlphaNumericValidationRule() );

			_pSegmentId = new ParameterSimple("segmentId")
			{
				Label = "Segment ID",
				Type = eInputParameterType.Optional,
				Notes = "The segment id is used to retrieve data about a specific segment."
			};
			_pSegmentId.AddValidationRule( new LengthValidationRule(50) );
			_pSegmentId.AddValidationRule( new NumericValidationRule() );

			_pClubId = new ParameterSimple("clubId")
			{
				Label = "Club ID",
				Type = eInputParameterType.Optional,
				Notes = "The club id."
			};
			_pClubId.AddValidationRule( new LengthValidationRule(50) );
			_pClubId.AddValidationRule( new AlphaNumericValidationRule() );

			// This is the connection check table. Its "authenticated" column must read "true" for
			// a successful check, and "error_message" holds the reason when it does not.
			TableDefinition canAuthenticate = ts.AddTableDefinition("CanAuthenticate")
				.SetIsConnectionCheckTable("authenticated", "true", "error_message")
				.AsRequired(_pOauthToken)
				.SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

			TableDefinition stats 				= ts.AddTableDefinition("Stats").AsRequired(_pOauthToken).SetNotes("Returns recent (last 4 weeks), year to date and all time stats for the authenticated athlete. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition activities 			= ts.AddTableDefinition("Activities").AsRequired(_pOauthToken).SetNotes("Returns activities for the authenticated athlete. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition athlete 			= ts.AddTableDefinition("Athlete").AsRequired(_pOauthToken).SetNotes("Returns a summary for the authenticated athlete.");
			TableDefinition kOMs 				= ts.AddTableDefinition("KOMs").AsRequired(_pOauthToken).SetNotes("Returns segment efforts representing overall KOMs/QOMs and course records held by the authenticated athlete. Yearly KOMs/QOMs are not included. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition clubs 				= ts.AddTableDefinition("ListClubs").AsRequired(_pOauthToken).SetNotes("Returns a list of the clubs whose membership includes the authenticated athlete.");
			TableDefinition clubActivities 		= ts.AddTableDefinition("ClubActivities").AsRequired(_pOauthToken).AsRequired(_pClubId).SetNotes("Retrieve recent activities from members of a specific club. The authenticated athlete must belong to the requested club. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition clubMembers 		= ts.AddTableDefinition("ClubMembers").AsRequired(_pOauthToken).AsRequired(_pClubId).SetNotes("Returns a list of the athletes who are members of the specified club.");
			TableDefinition gear 				= ts.AddTableDefinition("Gear").AsRequired(_pOauthToken).AsRequired(_pGearId).SetNotes("Returns details of the specified gear. The authenticated athlete must own the gear. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition listRoutes 			= ts.AddTableDefinition("ListRoutes").AsRequired(_pOauthToken).SetNotes("Returns routes created by the authenticated athlete. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition routeSegments 		= ts.AddTableDefinition("RouteSegments").AsRequired(_pOauthToken).AsRequired(_pRouteId).SetNotes("Returns segment data for the specified route. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition listStarredSegments = ts.AddTableDefinition("ListStarredSegments").AsRequired(_pOauthToken).SetNotes("List of the authenticated athlete's starred segments. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition getSegment 			= ts.AddTableDefinition("GetSegment").AsRequired(_pOauthToken).AsRequired(_pSegmentId).SetNotes("Returns the specified segment. Note distances and elevations are in m, speeds are in m/s, times are in s.");
			TableDefinition segmentEfforts 		= ts.AddTableDefinition("SegmentEfforts").AsRequired(_pOauthToken).AsRequired(_pSegmentId).SetNotes("Returns a set of the authenticated athlete's segment efforts for a given segment. Requires subscription. Note distances and elevations are in m, speeds are in m/s, times are in s.");

			if ( !HostServices.Environment.IsRunningIntegratedInSense )
			{
				// The logo is added before the changelog note, so the note always ends up last in
				// every table's notes.
				foreach ( var table in ts.TablesAndLinkedTables )
					table.SetNotes(table.Notes + "<br /><a href='https://www.strava.com' target='_blank'><img style='height:50px' src='../misc/strava/api_logo_pwrdBy_strava_stack_light.png' /></a>");
			}

			string noteAppend = " <br/><br/><strong>Note</strong> that the API changes fairly regularly so if a table is not working you are advised to check <a href='https://developers.strava.com/docs/changelog/' target='_blank'>here</a> for related changes.";
			// This runs after all tables are defined, so every table and linked table gets the
			// note exactly once.
			foreach ( var td in ts.TablesAndLinkedTables )
				td.SetNotes(td.Notes + noteAppend);
		}

		#endregion

		#region onRequestTable Method (called for each table)

		protected override void onRequestTable(RequestPackage r)
		{
			Inputs inputs = new Inputs();

			// The current parameter values are copied into a local Inputs object inside the
			// thread-safe callback. The rest of the request then works from that copy, even if the
			// parameters change on another thread.
			tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
			{
				inputs.refresh_token = _pOauthToken.refresh_token;
				inputs.routeId = _pRouteId.CurrentValue;
				inputs.gearId = _pGearId.CurrentValue;
				inputs.segmentId = _pSegmentId.CurrentValue;
				inputs.clubId = _pClubId.CurrentValue;
			});

			//Check auth code for all tables, except for the OtherData table
			if ( tableSet.ContainsTableAndParameter(r.TableName, _pOauthToken) && !r.TableNameIsOneOf("OtherData") && string.IsNullOrEmpty(inputs.refresh_token) )
			{
				//Show the user a message box to inform them they are not logged in.
				HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");

				//Throw a security exception in this situation. If the framework is in Debug Mode then it will display an
				//appropriate dialog in the browser
				throw new Exceptions.APIConnectorException("No refresh token found - if you have an access token set, please clear it and re-authenticate", this);
			}

			// The table names here must match those registered in PopulateTableSet. Any other name
			// throws.
			switch ( r.TableName )
			{
				//Check Authentication Test table
				case "CanAuthenticate":
					WriteAuthCheckTable(r, inputs);
					break;
				
				case "Stats":
					string statsId = GetAthleteId(r, inputs);
					string statsUrl = $"{API_URL_ROOT}/athletes/{statsId}/stats";
					WriteTableWithAdditionalColumn(statsUrl, r, inputs, "DATA", SELS.Stats, "id", statsId);
					break;

				case "Activities":
					string activitiesUrl = $"{API_URL_ROOT}/athlete/activities";
					WriteLoopedTable(activitiesUrl, r, inputs, SELS.Activities);
					break;

				case "Athlete":
					string athleteUrl = $"{API_URL_ROOT}/athlete";
					WriteTable(athleteUrl, r, inputs, "DATA", SELS.Athlete);
					break;

				case "KOMs":
					string komId = GetAthleteId(r, inputs);
					string komUrl = $"{API_URL_ROOT}/athletes/{komId}/koms";
					WriteLoopedTable(komUrl, r, inputs, SELS.KOMs);
					break;

				case "ListClubs":
					string listClubsUrl = $"{API_URL_ROOT}/athlete/clubs";
					WriteLoopedTable(listClubsUrl, r, inputs, SELS.Clubs);
					break;

				case "ClubActivities":
					string clubActivitiesUrl = $"{API_URL_ROOT}/clubs/{inputs.clubId}/activities";
					WriteLoopedTable(clubActivitiesUrl, r, inputs, SELS.ClubActivities);
					break;

				case "ClubMembers":
					string clubMembersUrl = $"{API_URL_ROOT}/clubs/{inputs.clubId}/members";
					WriteLoopedTable(clubMembersUrl, r, inputs, SELS.ClubMembers);
					break;

				case "Gear":
					string gearUrl = $"{API_URL_ROOT}/gear/{inputs.gearId}";
					WriteTable(gearUrl, r, inputs, "DATA", SELS.Gear);
					break;

				case "ListRoutes":
					string listRoutesId = GetAthleteId(r, inputs);
					string listRoutesUrl = $"{API_URL_ROOT}/athletes/{listRoutesId}/routes";
					WriteLoopedTable(listRoutesUrl, r, inputs, SELS.ListRoutes);
					break;

				case "RouteSegments":
					string routeSegmentsUrl = $"{API_URL_ROOT}/routes/{inputs.routeId}";
					// The route endpoint returns one route object, and only its segments array
					// becomes rows.
					WriteTable(routeSegmentsUrl, r, inputs, "DATA/segments", SELS.Segments);
					break;

				case "ListStarredSegments":
					string listStarredSegmentsUrl = $"{API_URL_ROOT}/segments/starred";
					WriteLoopedTable(listStarredSegmentsUrl, r, inputs, SELS.Segments);
					break;

				case "GetSegment":
					string getSegmentUrl = $"{API_URL_ROOT}/segments/{inputs.segmentId}";
					WriteTable(getSegmentUrl, r, inputs, "DATA", SELS.DetailedSegments);
					break;

				case "SegmentEfforts":
					// The segment id goes in the query string here, not the path. An array
					// response is wrapped by RequestXml, which is why rows are read from
					// "DATA/items".
					string segmentEffortsUrl = $"{API_URL_ROOT}/segment_efforts?segment_id={inputs.segmentId}";
					WriteTable(segmentEffortsUrl, r, inputs, "DATA/items", SELS.SegmentEfforts);
					break;

				default:
					throw new Exceptions.APIConnectorUnsupportedTableException(this, r.TableName);
			}
		}

		private void WriteAuthCheckTable(RequestPackage r, Inputs inputs)
		{
			using ( var dt = new DataTable() )
			{
				dt.Columns.Add("authenticated");
				dt.Columns.Add("error_message");

				// Without a refresh token, no call is made and the check fails straight away.
				if ( string.IsNullOrEmpty(inputs.refresh_token) )
				{
					dt.Rows.Add("false", "No authentication token found.");
				}
				else
				{
					try
					{
						string url = $"{API_URL_ROOT}/athlete";
						var doc = RequestXml(url, r, inputs);
						// A missing or empty id counts as a failed check rather than an error, so
						// the table still reports "false" with a message.
						string id = doc.SelectSingleNode("//DATA/id")?.InnerText ?? "";

						if ( !string.IsNullOrEmpty(id) )
							dt.Rows.Add("true", "NA");
						else
							dt.Rows.Add("false", "No user id returned");
					}
					catch ( Exception ex )
					{
						// The API's response body is preferred because it usually carries the
						// service's own error text. The exception message is used only when no
						// body can be found.
						var details = WebExceptionDetails.FindAndParseWebException(ex);

						if ( details != null && !string.IsNullOrEmpty(details.ResponseBody) )
						{
							dt.Rows.Add("false", details.ResponseBody);
						}
						else
						{
							//If that fails for some reason, print the usual exception message
							dt.Rows.Add("false", ex.Message);
						}
					}
				}

				//Write the results
				r.WriteSingle(dt);
			}
		}

		/// <summary>
		/// A single request produces a single table. nodeSelector picks the row nodes out of the
		/// converted XML.
		/// </summary>
		private void WriteTable(string url, RequestPackage r, Inputs inputs, string nodeSelector, List<Selector> selectors)
		{
			var doc = RequestXml(url, r, inputs);
			var nodes = doc.SafeSelectNodes(nodeSelector);

			using ( var dataTable = DataHelper.ConvertToDataTable(nodes, selectors) )
				r.WriteSingle(dataTable);
		}

		private void WriteTableWithAdditionalColumn(string url, RequestPackage r, Inputs inputs, string nodeSelector, List<Selector> selectors, string columnName, string columnValue)
		{
			var doc = RequestXml(url, r, inputs);
			var nodes = doc.SafeSelectNodes(nodeSelector);

			foreach ( XmlNode node in nodes )
			{
				// The stats response has no athlete id. An "id" element is added to each selected
				// node so the "id" selector in SELS.Stats can read it like a normal field.
				var item 		= doc.CreateElement(columnName);
				item.InnerText  = columnValue;
				node.AppendChild(item);
			}

			using ( var dataTable = DataHelper.ConvertToDataTable(nodes, selectors) )
				r.WriteSingle(dataTable);
		}


		/// <summary>
		/// Pages are requested one at a time, starting at 1. Paging stops when a page returns no
		/// items, when the preview limit is reached, or when the user cancels. An empty first page
		/// still writes an empty table before the loop stops.
		/// </summary>
		private void WriteLoopedTable(string startUrl, RequestPackage r, Inputs inputs, List<Selector> selectors)
		{
			/*
			 * Loop over pages until there are no more pages to get
			 */

			int totalRows 	= 0;
			int page		= 1;

			// The preview row limit applies only when both conditions hold, which means running
			// inside the Sense connector environment and integrated in Sense.
			bool isRunningIntegratedInSense = r.Environment == eEnvironment.SenseConnector && HostServices.Environment.IsRunningIntegratedInSense;

			while ( true )
			{
				// Progress shows the rows gathered so far and the page about to be fetched.
				r.Progress.Set(0, totalRows, $"Retrieving page {page} of results");

				//Add the per_page argument
				string url = startUrl + (startUrl.Contains("?") ? "&" : "?") + $"page={page}&per_page={PageSize}";

				string json = GetJson(url, inputs, TrackingInfo.TableAndPage(r.TableName, page));

				//Wrap the json in an outer object so the items can be selected
				json = DataHelper.ConvertToJsonObject(json, "items");

				var doc 	= DataHelper.ConvertJsonToXml(json);
				var nodes 	= doc.SafeSelectNodes("//DATA/items");

				if ( isRunningIntegratedInSense )
				{
					// In preview mode each page is cut down to the rows still allowed. For
					// example, with a limit of 1000 and 900 rows already written, a 200-row page
					// is cut to 100 items. totalRows never passes the limit, so this count is
					// never negative.
					int remainingRows = CONSTS.SENSE_PREVIEW_ROW_LIMIT - totalRows;
					nodes = nodes.Take(remainingRows).ToList();		
				}

				using ( var dataTable = DataHelper.ConvertToDataTable(nodes, selectors) )
					r.Write(dataTable);

				// This counts rows after trimming, so totalRows is the number actually written and
				// not the number the API returned.
				totalRows += nodes.Count;

				//Check how many rows we have received. If 0 rows were returned then no more pages for this query
				if ( nodes.Count == 0 )
					break;

				//If we are running in Sense, then we need to stop as soon as we have returned enough pages to cover the preview if required
				if ( isRunningIntegratedInSense && totalRows >= CONSTS.SENSE_PREVIEW_ROW_LIMIT )
					break;

				//If the user has disabled the load, the we can stop fetching more rows
				if ( r.Progress.Cancelled )
					break;

				//Increment the current page to request the next
				page++;
			}
		}

		/// <summary>
		/// The athlete id is fetched with its own request each time it is needed. An empty or
		/// missing id throws, so no URL is ever built with a blank id.
		/// </summary>
		private string GetAthleteId(RequestPackage r, Inputs inputs)
		{
			var url 	= $"{API_URL_ROOT}/athlete";
			var json 	= GetJson(url, inputs, TrackingInfo.Table(r.TableName, ExtraInfo.Create("GetAthleteId")));

			var doc 	= DataHelper.ConvertJsonToXml(json);
			string id 	= doc.SelectSingleNode("//DATA/id")?.InnerText ?? "";

			if ( string.IsNullOrEmpty(id) )
				throw new Exceptions.APIConnectorException("Could not get athlete id (null or empty)", this);

			return id;
		}

		/// <summary>
		/// This holds a per-request copy of the parameter values, filled once inside the
		/// thread-safe validation callback.
		/// </summary>
		private class Inputs
		{
			internal string refresh_token;
			internal string routeId;
			internal string gearId;
			internal string segmentId;
			internal string clubId;
		}
		
		private XmlDocument RequestXml(string url, RequestPackage r, Inputs i)
		{
			string json = GetJson(url, i, TrackingInfo.Table(r.TableName));

			//Strava may respond with array json for data sets, so need to 
			//check for it and manually construct an outer object...
			if ( json.Trim().StartsWith("[") )
				json = "{items:" + json + "}";
			
			return DataHelper.ConvertJsonToXml(json);
		}

		private string GetJson(string url, Inputs i, TrackingInfo trackingInfo)
		{
			// Every HTTP call waits here first, including the athlete lookup in GetAthleteId.
			// Stats, KOMs and ListRoutes therefore spend one extra throttled call before their
			// main request.
			_callThrottler.Wait();

			return _httpApi.GetWithRefreshToken(url, i.refresh_token, trackingInfo).ReadString();
		}

		private ICallThrottler CreateCallThrottler(string clientId)
		{
			/*
			 * The throttling is performed using a shared memory class, so that if multiple instance
			 * of the connector are running, then they will all share throttling information. Therefore
			 * we need to setup a unique name for the shared memory
			 */

			string sharedThrottlerName = "throttler-" + Helpers.Util.Sha1HashNotSecure(clientId);
			return GetCallThrottler(sharedThrottlerName, _msBetweenReqs);
		}

		#endregion

		#region GetAdditionalFields

		/// <summary>
		/// This method is used by Garvovex Sense/GarvovexView to embed table logic about any Timestamp columns,
		/// to generate date and time derived fields which can be displayed
		/// </summary>
		public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
		{
			//If the column being checked is a timestamp datatype, then return some helpful functions to precompute the components
			if ( SELS.TableToSelector.ContainsKey(tableName) && SELS.TableToSelector[tableName].SingleOrDefault(x => x.Name == columnName && x.Type == eDataType.Timestamp) != null )
				return new string[]
				{
					GetAdditionalFieldsHelper.Timestamp($"left({columnName}, 10) & ' ' & mid({columnName}, 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
					GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName),
					GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName),
				};

			// A null result means there are no extra fields for this column, including when the
			// table is not in SELS.TableToSelector.
			return null;
		}

		#endregion

		#region GetRequiredPermissions

		public override IRequiredPermissions GetRequiredPermissions()
		{
			//Add the API url to check the permissions for the API methods
			return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray()).AddIfNotPresent(API_URL_ROOT);
		}

		#endregion

		#region Static Links And Attributes (Terms Of Use, API Changelog etc)

		public override IEnumerable<UsefulLink> GetAPITermsOfUse()
		{
			return UsefulLink.Single("Strava API Developer Terms", "https://www.strava.com/legal/api", "");
		}

		public override IEnumerable<UsefulLink> GetAPIChangeLog()
		{
			return UsefulLink.Single("Changelog", "https://developers.strava.com/docs/changelog/", "");
		}

		public override IEnumerable<UsefulLink> GetAPIDocs()
		{
			return UsefulLink.Single("API Docs", "https://developers.strava.com/", "");
		}
		
		public override IEnumerable<UsefulLink> GetAPIStatusPage()
		{
			return UsefulLink.Single("API Status", "https://status.strava.com/", "");
		}

		public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
		{
			return UsefulLink.Single("https://www.strava.com/settings/apps");
		}		

		public override ePriceBand GetPriceBand()
		{
			return ePriceBand.Band_4_500;
		}
		#endregion
	}
}
