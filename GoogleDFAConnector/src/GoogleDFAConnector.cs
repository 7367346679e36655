/*
 * Exposes a reporting web API as a set of named tables behind OAuth2. PopulateTableSet builds the
 * OAuth2 implementation, the refresh-token helper and the parameter objects, then registers each
 * table with the parameters it needs. For each request, onRequestTable copies the current
 * parameter values into an Inputs snapshot, checks for a refresh token and dispatches on the table
 * name. List tables go through write or writeLoopedTable, which fetch JSON, convert it to XML and
 * write rows. Report-file tables first fetch the file's metadata to find its download URL and then
 * fetch the content, so PopulateTableSet must run before any request.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GoogleDFAConnector
{
internal class GoogleDFAConnector: APIConnectorBase
	{
		/// <summary>
		/// These parameter objects are created in PopulateTableSet and read in onRequestTable,
		/// which takes their current values for each request.
		/// </summary>
		ParameterSimple pProfileId;
		ParameterSimple pReportId;
		ParameterSimple pFileId;
		ParameterSimple pTargetPath;
		ParameterSimple pReportScope;

		ParameterOAuth2Token pOAuth2;

		#region OAuth2 Helper
		/// <summary>
		/// Holds the client settings and scopes; the helper below is built from it and makes every
		/// API call with a refresh token.
		/// </summary>
		private GoogleOAuth2Implementation _oauth2Implementation;
		private IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper;
		#endregion OAuth2 Helper

		/// <summary>
		/// Each name is used both when a table is registered and in the switch of onRequestTable,
		/// which keeps the two in step.
		/// </summary>
		const string DownloadReportFile_TABLE				= "DownloadReportFile";
		const string StreamCSVReportFile_TABLE				= "StreamCSVReportFile";
		const string StreamReportFileAsBinary_TABLE			= "StreamReportFileRaw";

		/// <summary>
		/// Every request URL starts from this root, and GetRequiredPermissions lists it as well.
		/// </summary>
		const string URL_ROOT = "https://www.googleapis.com/dfareporting/v2.8/";
		// https://developers.google.com/doubleclick-advertisers/reporting/

		public override IEnumerable<string> Tags { get { return new string[]{"Deprecated"};}}

		public override string Name
		{
			get { return "Garvovex Google DoubleClick For Advertisers Connector"; }
		}

		public override string HelpUrl
		{
			get { return ""; }
		}


		public override string APIVersion
		{
			get { return "v2.8"; }
		}

		public override DateTime? DeprecationDate
		{
			get { return new DateTime(2017, 11, 01); }
		}

		public override DateTime? SunsetDate
		{
			get { return new DateTime(2018, 08, 31); }
		}

		/// <summary>
		/// Reads the connector's client credentials from host settings, builds the OAuth2 objects
		/// with the requested scopes, creates all parameters and registers each table with its
		/// required and optional parameters. A table name registered here needs a matching case in
		/// onRequestTable.
		/// </summary>
		protected override void PopulateTableSet(TableSet ts)
		{
			string client_id		= HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
			string client_secret	= HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
			string redirect_url		= HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);

			_oauth2Implementation	= new GoogleOAuth2Implementation(client_id, client_secret, redirect_url, "email profile https://www.googleapis.com/auth/dfareporting https://www.googleapis.com/auth/dfatrafficking" ,HostServices.APICallTracker);
			_oauth2APIHelper		= HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

			pOAuth2					= new ParameterOAuth2Token(_oauth2Implementation);

			// Standard Parameters
			pProfileId				= new ParameterSimple("profileId")			{Label = "Profile ID",		ParameterMode = eInputParameterMode.SINGLE,	Type = eInputParameterType.STRING};

			// A dropdown limited to the eReportScope names that defaults to ALL; its value fills
			// the scope query parameter of the Reports URL.
			pReportScope			= new ParameterSimple("reportScope")			{ Label = "Report Scope", ParameterMode = eInputParameterMode.SINGLE, Type = eInputParameterType.STRING,
				UiType = eParameterExUIType.DROPDOWN,
				DefaultValue = eReportScope.ALL.ToString(),
				AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.QUERY_PARAMETER_TOKEN}.SetPossibleValues(Enum.GetNames(typeof(eReportScope)));

			pReportId				= new ParameterSimple("reportId")			{Label = "Report ID",		ParameterMode = eInputParameterMode.SINGLE,	Type = eInputParameterType.STRING};
			pFileId					= new ParameterSimple("fileId")				{Label = "Report File ID",	ParameterMode = eInputParameterMode.SINGLE,	Type = eInputParameterType.STRING};
			pTargetPath				= new ParameterSimple("targetPath")			{Label = "Target Path",		ParameterMode = eInputParameterMode.SINGLE,	Type = eInputParameterType.STRING,
										Notes = "(e.g. c:\\" + CONSTS.ProductName + "\\Temp\\TempReport.xlsx."};

			ts.AddTableDefinition("CanAuthenticate")	.SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable).SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema).AsRequired(pOAuth2).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
			ts.AddTableDefinition("UserProfiles")		.AsRequired(pOAuth2).SetNotes("Retrieves a list of user profiles for the authenticated user.");
			ts.AddTableDefinition("Reports")			.AsRequired(pOAuth2, pProfileId).AsOptional(pReportScope).SetNotes("Retrieves a list of reports for the authenticated user.");

			ts.AddTableDefinition("RunReport")		.AsRequired(pOAuth2, pProfileId, pReportId).SetNotes("Runs a reports and attempts to do so synchronously. If the report run does not finish in time (synchronously), a report file will still be returned and the report is processed asynchronously.");
			ts.AddTableDefinition("ReportFiles")		.AsRequired(pOAuth2, pProfileId, pReportId).SetNotes("Retrieves a list of files for the specified report.");

			// This is the only table that writes to disk, so it declares raw file-system access on
			// top of taking a target path.
			ts.AddTableDefinition(DownloadReportFile_TABLE)		.AsRequired(pOAuth2, pProfileId, pReportId, pFileId, pTargetPath).AddSpecialTableRequirements(eSpecialTableRequirement.RAW_FILE_SYSTEM_ACCESS).SetNotes("Downloads a specific instance of a report file.<br /><br />Note that " + CONSTS.ProductName + " must have write access to this location.");
			ts.AddTableDefinition(StreamCSVReportFile_TABLE)	.AsRequired(pOAuth2, pProfileId, pReportId, pFileId).SetNotes("Streams a specific instance of a CSV report file.<br /><br />PLEASE NOTE: This table might have trailing total or other aggregation rows which you may need or want to remove in your application.");
			// It is marked raw, so its result is the byte stream written by WriteRAW rather than a
			// DataTable.
			ts.AddTableDefinition(StreamReportFileAsBinary_TABLE)	.AsRequired(pOAuth2, pProfileId, pReportId, pFileId).SetIsRaw(TableDefinition.eRawDataType.STREAMED_BINARY_CONTENT).SetNotes("Streams a specific instance of a report file as raw bytes.");
		}

		protected override void onRequestTable(RequestPackage r)
		{
			Inputs i = new Inputs();
			// Values are validated and copied into the Inputs snapshot inside the thread-safe
			// callback. The rest of the request then reads only the snapshot, not the shared
			// parameter objects.
			tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
			{
				i.refresh_token = pOAuth2.refresh_token;
				i.profileId			= pProfileId.CurrentValue;
				i.reportId			= pReportId.CurrentValue;
				i.fileId			= pFileId.CurrentValue;
				i.targetPath		= pTargetPath.CurrentValue;
				i.reportScope		= pReportScope.CurrentValueAsEnum<eReportScope>();
			});

			// A missing refresh token only matters for tables that take the OAuth2 parameter.
			// CanAuthenticate still runs so it can report the unauthenticated state, while every
			// other such table stops with an exception.
			if(string.IsNullOrEmpty(i.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
			{
				HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
				if(!r.TableName.EXT_AreSameLetters("CanAuthenticate"))
					throw new APIConnectorException("No refresh_token found for " + Name, this);
			}

			switch (r.TableName)
			{
				case "CanAuthenticate":
				r.WriteSingle(_oauth2Implementation.GetAuthCheckTable(i.refresh_token, DataHelper, Logger));
					break;
				case "UserProfiles":
					write(URL_ROOT + "userprofiles", i, r, "DATA/items");
					break;

				case "Reports":
					// For example, profileId 123 with the default scope ALL gives
					// userprofiles/123/reports?scope=ALL, and a null scope leaves scope= empty.
					APIQuery q = new APIQuery(i.replaceTokens(URL_ROOT + "userprofiles/{profileId}/reports?scope={scope}"));
					writeLoopedTable(r, i, q, SELS.REPORTS, "DATA/items");
					break;

				case "RunReport":
					// This call is sent as a POST, and the whole DATA node is written as one table
					// instead of an items list.
					write(i.replaceTokens(URL_ROOT + "userprofiles/{profileId}/reports/{reportId}/run?synchronous=true"), i, r, "DATA", true);
					break;

				case "ReportFiles":
					write(i.replaceTokens(URL_ROOT + "userprofiles/{profileId}/reports/{reportId}/files"), i, r, "DATA/items");
					break;

				case StreamCSVReportFile_TABLE:
				case StreamReportFileAsBinary_TABLE:
				{
					// Two calls are needed: the file resource is fetched first for its apiUrl, and
					// that URL then returns the report content.
					string url		= i.replaceTokens(URL_ROOT + "userprofiles/{profileId}/reports/{reportId}/files/{fileId}");
					string strjson	= _oauth2APIHelper.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName, ExtraInfo.Create("apiUrl Request"))).ReadString();
					// The metadata JSON is converted to XML, and the first apiUrl element found
					// anywhere in it is used.
					string reportUrl= DataHelper.ConvertJsonToXml(strjson).SelectSingleNode(@"//apiUrl").InnerText;

					var response	= _oauth2APIHelper.MakeRequestWithRefreshToken(eHTTPMethod.GET, reportUrl, i.refresh_token, TrackingInfo.Table(r.TableName, ExtraInfo.Create("Content Request")));

					// The CSV table needs a text/csv response; any other content type is rejected
					// instead of parsed.
					if(r.TableName.EXT_AreSameLetters(StreamCSVReportFile_TABLE))
					{
						if(response.Response.ContentType != "text/csv")
						{
							throw new APIConnectorException("It appears you are trying to download a non CSV format report via this table which is not supported.", this);
						}
						else
						{
							using (var streamInput = new System.IO.StreamReader(response.Response.GetResponseStream()))
							{
								while(!streamInput.ReadLine().Trim().StartsWith("Report Fields")) ;

								using (DataTable dt = DelimitedFileHelpers.ConvertDelimitedFileToDataTable(streamInput.ReadToEnd(), ",", true))
								{
									r.WriteSingle(dt);
									// This break leaves the switch, so a parsed CSV is not also
									// written as raw bytes below.
									break;
								}
							}
						}
					}

					// Only the binary table reaches this line, and it writes the content bytes
					// unchanged.
					r.WriteRAW(response.ReadBytes(), "application/octet-stream");
				}
					break;

				case DownloadReportFile_TABLE:
					// Errors in the lookup, the permission check, the download or the write are
					// caught and returned as the Status row's text. This table therefore reports
					// failure as data instead of throwing, and writes OK on success.
					using (DataTable dtResp = DataHelper.CreateEmptyDataTable("Status"))
					{
						try
						{
							string url		= i.replaceTokens(URL_ROOT + "userprofiles/{profileId}/reports/{reportId}/files/{fileId}");
							string strjson	= _oauth2APIHelper.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName, ExtraInfo.Create("apiUrl Request"))).ReadString();
							string reportUrl= DataHelper.ConvertJsonToXml(strjson).SelectSingleNode(@"//apiUrl").InnerText;

							// The path is checked before the content is downloaded, so a denied
							// path costs only the metadata request.
							HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.targetPath);
							byte[] bytes		= _oauth2APIHelper.GetWithRefreshToken(reportUrl, i.refresh_token, TrackingInfo.Table(r.TableName, ExtraInfo.Create("Content Request"))).ReadBytes();
							System.IO.File.WriteAllBytes(i.targetPath, bytes);
							dtResp.Rows.Add("OK");
						}
						catch (Exception ex)
						{
							dtResp.Rows.Add(ex.Message);
						}
						r.WriteSingle(dtResp);
					}
					break;

				default:
					throw new APIConnectorUnsupportedTableException(this, r.TableName);
			}
		}

		/// <summary>
		/// Pages through a list endpoint, converting each page's items at xpath with the given
		/// selectors and writing them as they arrive. The loop stops on an empty page, on
		/// cancellation, or when a response has no nextPageToken.
		/// </summary>
		private void writeLoopedTable(RequestPackage r, Inputs i, APIQuery q, IList<Selector> sels, string xpath)
		{
			string nextPage	= q.GetUrl();
			int progressTotalCount = 0;
			while (nextPage != null)
			{
				string strjson	= _oauth2APIHelper.GetWithRefreshToken(nextPage, i.refresh_token, TrackingInfo.Table(r.TableName)).ReadString();

				var xmlDoc			= DataHelper.ConvertJsonToXml(strjson);
				// When totalItems is present it gives the overall count for progress; without it,
				// progress shows only the running count.
				int? progressCount	= xmlDoc.SelectSingleNode("DATA/totalItems").EXT_ParseInnerTextAsInt();
				var nodeList		= xmlDoc.SafeSelectNodes(xpath);

				if (nodeList.Count == 0) break;

				// For example, two pages of 100 items with totalItems 250 report "Retrieved 200 of
				// 250 items." after the second page.
				progressTotalCount += nodeList.Count;
				if (progressCount.HasValue)
					r.Progress.Set(progressCount.Value, progressTotalCount, "Retrieved " + progressTotalCount + " of " + progressCount + " items.");
				else
					r.Progress.Set(0, 0, "Retrieved " + progressTotalCount + " items.");


				using(DataTable dt = DataHelper.ConvertToDataTable(nodeList, sels))
				{
					r.Write(dt);
				}

				if (r.Progress.Cancelled) break;

				var nextPageNode = xmlDoc.SelectSingleNode("DATA/nextPageToken");
				if (nextPageNode != null)
				{
					// The next URL comes from the same query object as the first, now carrying the
					// returned page token.
					nextPage = q.SetQueryParam("pageToken", nextPageNode.InnerText).GetUrl();
				}
				else
				{
					nextPage = null;
				}
			}
		}

		/// <summary>
		/// Makes one request, a GET by default or a POST with a single-space body when post is
		/// true. It writes the nodes at xPath as a single table whose columns
		/// AutoConvertToDataTable infers instead of taking them from selectors.
		/// </summary>
		private void write(string url, Inputs i, RequestPackage r, string xPath, bool post = false)
		{
			string strjson = "";
			if (false == post)
			{
				strjson = _oauth2APIHelper.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName)).ReadString();
			}
			else
			{
				strjson = _oauth2APIHelper.MakeRequestWithRefreshToken(eHTTPMethod.POST, url, i.refresh_token, " ", null, TrackingInfo.Table(r.TableName)).ReadString();
			}

			var nodeList		= DataHelper.ConvertJsonToXml(strjson).SafeSelectNodes(xPath);

			using (DataTable dt = DataHelper.AutoConvertToDataTable(nodeList))
			{
				r.WriteSingle(dt);
			}
		}


		#region User Interface APIConnectorBase
		/// <summary>
		/// The IRequiredPermissions interface allows the connector to provide additional information about what permissions it requires when registering the connector.  This information is presented to the user upon registration.
		/// </summary>
		public override IRequiredPermissions GetRequiredPermissions()
		{
			// Lists the OAuth2 endpoints plus the API root so that registration shows the hosts
			// the connector reaches.
			return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray()).AddIfNotPresent(URL_ROOT);
		}

		public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
		{
			return UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);
		}

		public override IEnumerable<UsefulLink> GetAPIChangeLog()
		{
			return UsefulLink.Single("DCM/DFA Reporting and Trafficking API - Release Notes", "https://developers.google.com/doubleclick-advertisers/reporting/rel_notes");
		}

		public override IEnumerable<UsefulLink> GetAPIDocs()
		{
			return UsefulLink.Single("DCM/DFA Reporting and Trafficking API", "https://developers.google.com/doubleclick-advertisers/reporting/");
		}

		public override IEnumerable<UsefulLink> GetAPITermsOfUse()
		{
			return new List<UsefulLink>()
			{
				new UsefulLink("DCM/DFA Reporting and Trafficking API", "https://developers.google.com/doubleclick-advertisers/reporting/dfaTermsOfService", ""),
				new UsefulLink("Google APIs Terms of Service", "https://developers.google.com/terms/", ""),
			};
		}

		public override IEnumerable<UsefulLink> GetAPIStatusPage()
		{
			return UsefulLink.Single("Ads Status Dashboard", "https://ads.google.com/status");
		}

		public override string GetRSSFeedForAPI()
		{
			return "http://feeds.feedburner.com/blogspot/JnFNG";
		}

		public override ePriceBand GetPriceBand()
		{
			return ePriceBand.Low;
		}
		#endregion User Interface APIConnectorBase

		internal enum eReportScope { MINE, ALL };
		/// <summary>
		/// A per-request snapshot of parameter values, filled in onRequestTable and used to fill
		/// URL templates.
		/// </summary>
		private class Inputs
		{
			public Inputs() { }
			internal string profileId;
			internal string reportId;
			internal string fileId;
			internal string targetPath;
			internal string refresh_token;
			internal eReportScope? reportScope;
			
			/// <summary>
			/// Replaces each known placeholder with its value; a null field, including a null
			/// scope, leaves an empty string in its place.
			/// </summary>
			internal string replaceTokens(string template)
			{
				return template.Replace("{profileId}", profileId)
							   .Replace("{reportId}", reportId)
							   .Replace("{fileId}", fileId)
							   .Replace("{scope}", reportScope.ToString())
							   .Replace("{targetPath}", targetPath);
			}
		}
	}
}
