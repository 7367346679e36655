/*
 * Exposes the AdWords v201809 API as named tables with parameters, serving metadata through SOAP
 * clients and ad hoc reports through an HTTP report download. PopulateTableSet must run first,
 * because it sets HTTPS transport on the shared binding, reads the OAuth2 client settings and
 * developer token, creates the parameters and registers the table definitions. For each request,
 * onRequestTable copies the current parameter values into an Inputs snapshot, checks that a
 * refresh token exists, then branches on the table name. SOAP tables get their bearer token
 * through runWithOAuthHeader and turn their results into DataTables by reflection in
 * convertArrayOfObjects. Report tables POST a form-encoded query via makeReportRequestPost, and
 * HttpHelper_ConfigureRequest adds the report headers when the request state is a ReportRequest.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Linq;
using GoogleAdWordsConnector.ReportDefinitionService_201809;
using GoogleAdWordsConnector.ManagedCustomerService_201809;
using GoogleAdWordsConnector.CustomerService_201809;
using ReportDefinitionService_201809 = GoogleAdWordsConnector.ReportDefinitionService_201809;
using ManagedCustomerService_201809 = GoogleAdWordsConnector.ManagedCustomerService_201809;
using CustomerService_201809 = GoogleAdWordsConnector.CustomerService_201809;
using APIConnectorInterfaces.Helpers;
using System.Reflection;
using APIConnectorInterfaces;
using System.Net;
using APIConnectorInterfaces.Exceptions;

namespace Connector
{
	public class GoogleAdWordsConnector : APIConnectorBase, IUseNonStandardHTTPCalls, IAmAnInterfaceWhichCanBeAppliedToAConnector
	{
		/// <summary>
		/// Timeout in milliseconds for report download requests, applied in
		/// HttpHelper_ConfigureRequest: 1800000 ms is 30 minutes.
		/// </summary>
		private const int TIMEOUT = 1800000;
		private readonly EndpointAddress _managedCustomerServiceEndpoint = new EndpointAddress("https://adwords.google.com/api/adwords/mcm/v201809/ManagedCustomerService");
		private readonly EndpointAddress _customerServiceEndpoint = new EndpointAddress("https://adwords.google.com/api/adwords/mcm/v201809/CustomerService");
		private readonly EndpointAddress _reportDefServiceEndpoint = new EndpointAddress("https://adwords.google.com/api/adwords/cm/v201809/ReportDefinitionService");
		/// <summary>
		/// Shared by all three SOAP clients; the raised receive size lets large responses through,
		/// and PopulateTableSet switches its security mode to Transport before any client is built.
		/// </summary>
		private readonly BasicHttpBinding _binding = new BasicHttpBinding() { MaxReceivedMessageSize = 2147483646L };
		/// <summary>
		/// Read from connector settings in PopulateTableSet, then copied into each request's Inputs
		/// and sent both as a SOAP header field and as an HTTP header on report downloads.
		/// </summary>
		private string ADWORDS_DEVELOPER_TOKEN;
		/// <summary>
		/// These column arrays act both as the exact-match table schemas and as the column set
		/// convertArrayOfObjects fills, so each entry must match a property name on the matching
		/// SOAP result type unless filled another way.
		/// </summary>
		private static readonly string[] ManagedCustomers_Columns = new string[] { "customerId", "name", "currencyCode", "canManageClients", "dateTimeZone", "testAccount", "accountLabels" };
		private static readonly string[] Customers_Columns = new string[] { "customerId", "descriptiveName", "currencyCode", "canManageClients", "dateTimeZone", "testAccount" };
		private static readonly string[] ReportDefinition_Columns = new string[] { "fieldName", "displayFieldName", "xmlAttributeName", "fieldType", "fieldBehavior", "canSelect", "canFilter", "isBeta", "isZeroRowCompatible" };

		public override string Name => "Garvovex Google AdWords Connector";

		/// <summary>
		/// Returns the enum's member names in the default string sort order, which is the order the
		/// report type dropdown shows them in.
		/// </summary>
		private string[] getSortedEnums(Type e)
		{
			var l = Enum.GetNames(e).ToList();
			l.Sort();
			return l.ToArray();
		}

		public override string HelpUrl => ConvertHelpIdToURL("helpid:Google_adwords_connector");
		public override string APIVersion => API_VERSION;

		/// <summary>
		/// Created in PopulateTableSet and read only inside the thread-safe validation callback in
		/// onRequestTable.
		/// </summary>
		private ParameterSimple pAWQL;
		private ParameterSimple pXMLQuery;
		private ParameterSimple pClientId;
		private ParameterSimple pReportDefType;

		/// <summary>
		/// Obtains access tokens from a refresh token and sends report download requests, raising
		/// ConfigureRequest before each one.
		/// </summary>
		private IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper;
		private ParameterOAuth2Token pOAuth2;
		private GoogleOAuth2Implementation _oauth2Implementation;
		private const string API_VERSION = "v201809";
		private const string REPORT_DOWNLOAD_URL = "https://adwords.google.com/api/adwords/reportdownload/v201809";

		/// <summary>
		/// Builds the connector state on which every later request depends: binding security, the
		/// OAuth2 implementation and helper, the parameters, and the six table definitions.
		/// </summary>
		protected override void PopulateTableSet(TableSet ts)
		{
			// Transport mode sends the SOAP calls over HTTPS, matching the https endpoints
			// declared above.
			_binding.Security.Mode = BasicHttpSecurityMode.Transport;

			var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
			var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
			var redirectUrl = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);
			_oauth2Implementation = new GoogleOAuth2Implementation(clientId, clientSecret, redirectUrl, "email profile https://www.googleapis.com/auth/adwords",
					HostServices.APICallTracker, true);

			ADWORDS_DEVELOPER_TOKEN = HostServices.Environment.ConnectorSettings.Get(ConnectorId, "DeveloperToken");

			_oauth2APIHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
			// The handler runs for every request made through the helper, but it changes only
			// those whose state is a ReportRequest.
			_oauth2APIHelper.ConfigureRequest += HttpHelper_ConfigureRequest;

			pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);
			pAWQL = new ParameterSimple("awqlQuery")
			{
				Label = "AWQL Query",
				UiType = eParameterExUIType.TextAreaWithCreateSessionButton,
				InputHeight = 200
			};
			// The customer ID must be exactly ten characters, all digits: "1234567890" passes,
			// while "123-456-7890" fails on both length and digits.
			pClientId = new ParameterSimple("clientCustomerId")
			{
				Label = "Customer ID"
			}.AddValidationRule(new LengthValidationRule(10, 10))
			 .AddValidationRule(new NumericValidationRule());
			pXMLQuery = new ParameterSimple("xmlReportDefinition")
			{
				Label = "XML Report Definition",
				Type = eInputParameterType.LongText,
				UiType = eParameterExUIType.TextAreaWithCreateSessionButton,
				InputHeight = 200
			};

			// UNKNOWN is left out so the dropdown offers only usable report types.
			IEnumerable<string> reportTypeNames = getSortedEnums(typeof(ReportDefinitionReportType)).Where(a => a != "UNKNOWN");

			pReportDefType = new ParameterSimple("reportType")
			{
				Label = "Report Type",
				UiType = eParameterExUIType.Dropdown
			}.SetPossibleValues(reportTypeNames.ToArray());

			ts.AddTableDefinition("CanAuthenticate")
				.SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable)
				.SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema)
				.AsRequired(pOAuth2)
				.SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

			ts.AddTableDefinition("Customers")
				.SetSchema(Customers_Columns, eSchemaErrorMode.ThrowSchemaErrorExceptionIfColumnDoesntExist, eSchemaColumnMode.ExactMatch)
				.AsRequired(pOAuth2)
				.SetNotes("Returns details of all the customers directly accessible by the user authenticating the call.");

			ts.AddTableDefinition("ManagedCustomers")
				.SetSchema(ManagedCustomers_Columns, eSchemaErrorMode.ThrowSchemaErrorExceptionIfColumnDoesntExist, eSchemaColumnMode.ExactMatch)
				.AsRequired(pOAuth2, pClientId);

			// The client ID is optional here; when it is blank, the SOAP header carries whatever
			// blank value the parameter holds.
			ts.AddTableDefinition("ReportDefinition")

				.SetSchema(ReportDefinition_Columns, eSchemaErrorMode.ThrowSchemaErrorExceptionIfColumnDoesntExist, eSchemaColumnMode.ExactMatch)
				.AsRequired(pOAuth2, pReportDefType)
				.AsOptional(pClientId)
				.SetNotes("Returns information about the requested report type - this might be useful for building your report queries (in AWQL or XML). Also available " + buildLink("https://developers.google.com/adwords/api/docs/appendix/reports", "here") + ".");

			// Appended to the notes of both ad hoc report tables.
			var additionalNotes = "<br /><br />NOTE: If you are using the CountryCriteriaId field in the " + buildLink("https://developers.google.com/adwords/api/docs/appendix/reports/geo-performance-report", "Geo Performance Report") +
				", you should be able to use " + buildLink("https://developers.google.com/adwords/api/docs/appendix/geotargeting", "this page") + " to generate a CSV file allowing you to map between the numeric IDs of the location and their string names.";

			// Schemaless, because the columns depend on whatever the user's query selects.
			ts.AddTableDefinition("AdHocReportFromAWQL")
				.AsRequired(pOAuth2, pClientId, pAWQL)
				.SetSchemaless(eSchemaErrorMode.ThrowSchemaErrorExceptionIfColumnDoesntExist)
				.SetNotes("Allows you to specify an AdHoc report query using AWQL - see <a href='https://developers.google.com/adwords/api/docs/guides/awql' target='_blank'>this page</a> in conjunction with <a href='https://developers.google.com/adwords/api/docs/appendix/reports' target='_blank'>this page</a> for further information." + additionalNotes);

			ts.AddTableDefinition("AdHocReportFromXML")
				.AsRequired(pOAuth2, pClientId, pXMLQuery)
				.SetSchemaless(eSchemaErrorMode.ThrowSchemaErrorExceptionIfColumnDoesntExist)
				.SetNotes("Allows you to specify an AdHoc report query using an XML report definition - see <a href='https://developers.google.com/adwords/api/docs/guides/reporting' target='_blank'>this page</a> in conjunction with <a href='https://developers.google.com/adwords/api/docs/appendix/reports' target='_blank'>this page</a> for further information." + additionalNotes);
		}

		/// <summary>
		/// A per-request snapshot of parameter values, so the rest of onRequestTable does not touch
		/// the shared parameter objects outside the lock.
		/// </summary>
		private class Inputs
		{
			internal string developerToken;
			internal string xml;
			internal string awql;
			internal string refresh_token;
			internal string clientId;
			internal ReportDefinitionReportType? reportType;
		}

		/// <summary>
		/// Takes the values snapshot, checks authentication, sets the preview row limit, then
		/// fetches the requested table and writes it to r.
		/// </summary>
		protected override void onRequestTable(RequestPackage r)
		{
			Inputs i = new Inputs();
			tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
			{
				i.refresh_token = pOAuth2.refresh_token;
				i.clientId = pClientId.CurrentValue;
				i.awql = pAWQL.CurrentValue;
				i.xml = pXMLQuery.CurrentValue;
				i.developerToken = ADWORDS_DEVELOPER_TOKEN;
				i.reportType = pReportDefType.CurrentValueAsEnum<ReportDefinitionReportType>();
			});

			// Applies only to tables that declare the OAuth2 parameter; CanAuthenticate continues
			// without a token so it can still produce its check table, while any other table
			// throws.
			if (string.IsNullOrEmpty(i.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
			{
				HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
				if (!r.TableName.EXT_AreSameLetters("CanAuthenticate"))
				{
					throw new APIConnectorInterfaces.Exceptions.APIConnectorException("No refresh_token found for " + Name, this);
				}
			}

			// The limit is set only for design-time requests inside the integrated host, and only
			// the report strategies receive it; the SOAP tables return everything.
			int? limit = null;
			if (r.Environment == eEnvironment.SenseDesignTime && HostServices.Environment.IsRunningIntegratedInSense)
			{
				limit = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
			}

			switch (r.TableName)
			{
				case "CanAuthenticate":
					r.WriteSingle(_oauth2Implementation.GetAuthCheckTable(i.refresh_token, DataHelper, Logger));
					break;

				case "ReportDefinition":
					{
						ReportDefinitionField[] reporDef = null;
						var client = new ReportDefinitionServiceInterfaceClient(_binding, _reportDefServiceEndpoint);
						// Checked before any call, because the SOAP call needs a concrete report
						// type value.
						if (i.reportType == null)
						{
							throw new APIConnectorException("No reportType specified.", this);
						}
						// Wrapping the call in a lambda lets runWithOAuthHeader run it inside the
						// scope that carries the Authorization header; the out parameter assigns
						// the captured reporDef.
						Action call = () =>
						{
							ReportDefinitionService_201809.SoapHeader sh = new ReportDefinitionService_201809.SoapHeader();
							sh.clientCustomerId = i.clientId;
							sh.developerToken = i.developerToken;
							TrackAPICall(() => client.getReportFields(sh, i.reportType.Value, out reporDef), TrackingInfo.Table(r.TableName));
						};
						var accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token, false).AccessToken;
						runWithOAuthHeader(client.InnerChannel, accessToken, call);
						// The DataTable is disposed once written.
						using (var reportDefTable = convertArrayOfObjects(reporDef, ReportDefinition_Columns))
						{
							r.WriteSingle(reportDefTable);
						}
					}
					break;

				case "ManagedCustomers":
					{
						var client = new ManagedCustomerServiceInterfaceClient(_binding, _managedCustomerServiceEndpoint);
						ManagedCustomerPage res = null;
						Action call = () =>
						{
							ManagedCustomerService_201809.SoapHeader sh = new ManagedCustomerService_201809.SoapHeader { clientCustomerId = i.clientId, developerToken = i.developerToken };
							// The selector limits the returned fields to those listed; their
							// property counterparts fill ManagedCustomers_Columns through
							// convertArrayOfObjects.
							ManagedCustomerService_201809.Selector sel = new ManagedCustomerService_201809.Selector
							{
								fields = new[] { "Name", "CustomerId", "CanManageClients", "CurrencyCode", "DateTimeZone", "TestAccount", "AccountLabels" }
							};
							TrackAPICall(() => client.get(sh, sel, out res), TrackingInfo.Table(r.TableName));
						};
						var accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token, false).AccessToken;
						runWithOAuthHeader(client.InnerChannel, accessToken, call);

						// With no entries, an empty table with the same columns is written, so the
						// exact-match schema still holds.
						if (res.entries != null)
						{
							using (var tableRecords = convertArrayOfObjects(res.entries, (customer, row) =>
							{
								if (customer.accountLabels != null)
								{
									// addCustom runs after the reflection copy, so this join
									// overwrites the accountLabels column: labels named "A" and
									// "B" become "A,B".
									row["accountLabels"] = string.Join(",", customer.accountLabels.Select(a => a.name));
								}
							}, ManagedCustomers_Columns))
							r.WriteSingle(tableRecords);
						}
						else
						{
							using (var tableRecords = DataHelper.CreateEmptyDataTable(ManagedCustomers_Columns))
							{
								r.WriteSingle(tableRecords);
							}
						}
					}
					break;

				case "Customers":
					{
						// Follows the same pattern as ManagedCustomers, without a selector, and
						// the result array is converted directly.
						var client = new CustomerServiceInterfaceClient(_binding, _customerServiceEndpoint);
						CustomerService_201809.Customer[] res = null;
						Action call = () =>
						{
							CustomerService_201809.SoapHeader sh = new CustomerService_201809.SoapHeader();
							sh.clientCustomerId = i.clientId;
							sh.developerToken = i.developerToken;
							TrackAPICall(() => client.getCustomers(sh, out res), TrackingInfo.Table(r.TableName));

						};
						var accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token, false).AccessToken;
						runWithOAuthHeader(client.InnerChannel, accessToken, call);

						using (var tableRecords = convertArrayOfObjects(res, Customers_Columns))
						{
							r.WriteSingle(tableRecords);
						}
						break;
					}

				case "AdHocReportFromXML":
					// The strategy supplies the expected format string and later parses the
					// streamed response into rows.
					IReportStrategy reportStrategy = new StreamedXmlReport();
					var doc = APIConnectorInterfaces.Helpers.Xml.CreateSafeXmlDocument();
					doc.LoadXml(i.xml);
					// The definition is parsed before sending so its downloadFormat element can be
					// checked against the strategy.
					var format = doc.GetElementsByTagName("downloadFormat");
					// Exactly one downloadFormat element is required, and its text must equal the
					// strategy's Format: a definition with no such element, with two of them, or
					// with CSV is rejected.
					if (format.Count != 1 || format[0].InnerText != reportStrategy.Format)
					{
						throw new APIConnectorException("You must include the element <downloadFormat>XML</downloadFormat>", this);
					}
					// The parsed document is serialized again with OuterXml and URL-encoded as the
					// __rdxml form field.
					var response = makeReportRequestPost(r, i, "__rdxml=" + WebUtility.UrlEncode(doc.OuterXml), reportStrategy);
					reportStrategy.Write(r, response, limit, r.Progress);
					break;

				case "AdHocReportFromAWQL":
					IReportStrategy reportStrategy2 = new StreamedXmlReport();
					// The query is form-encoded into the body, whose content type is set to
					// form-urlencoded in HttpHelper_ConfigureRequest.
					var response2 = makeReportRequestPost(r, i, "__rdquery=" + WebUtility.UrlEncode(i.awql) + "&__fmt=" + reportStrategy2.Format, reportStrategy2);
					reportStrategy2.Write(r, response2, limit, r.Progress);
					break;
			}
		}

		/// <summary>
		/// Attaches a bearer Authorization header to the outgoing HTTP messages of calls made on
		/// channel while ac runs; disposing the scope afterwards restores the previous operation
		/// context.
		/// </summary>
		private void runWithOAuthHeader(IClientChannel channel, string token, System.Action ac)
		{
			using (var scope = new OperationContextScope(channel))
			{
				// Prepare the header message
				var property = new HttpRequestMessageProperty();
				property.Headers["Authorization"] = "Bearer " + token;
				// Storing the property under its standard name is what makes the WCF HTTP
				// transport copy these headers onto the request.
				OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = property;
				ac();
			}
		}

		/// <summary>
		/// Overload for conversions that need no per-row customisation.
		/// </summary>
		private DataTable convertArrayOfObjects<T>(T[] vals, params string[] fieldsToInclude)
		{
			return convertArrayOfObjects<T>(vals, null, fieldsToInclude);
		}

		/// <summary>
		/// Builds columns from fieldsToInclude, or from every public property of T when none are
		/// given, then fills one row per element by reflection; vals must not be null.
		/// </summary>
		private DataTable convertArrayOfObjects<T>(T[] vals, Action<T, DataRow> addCustom, params string[] fieldsToInclude)
		{
			PropertyInfo[] properties = typeof(T).GetProperties();
			DataTable table = new DataTable();
			if (fieldsToInclude.Length > 0)
			{
				foreach (var f in fieldsToInclude)
				{
					table.Columns.Add(f);
				}
			}
			else
			{
				// Create DataTable fields for all properties
				foreach (var prop in properties)
				{
					table.Columns.Add(prop.Name);
				}
			}

			// Set table values
			foreach (T t in vals)
			{
				var row = table.NewRow();
				// Properties without a matching column are skipped, and columns without a matching
				// property stay DBNull unless addCustom sets them.
				foreach (var prop in properties)
				{
					if (table.Columns.Contains(prop.Name))
					{
						string name = prop.Name;
						object value = prop.GetValue(t, null);
						row[name] = value;
					}
				}
				// The optional callback runs after the reflected values are set, so it can
				// overwrite or fill any column.
				if (addCustom != null)
				{
					addCustom(t, row);
				}
				table.Rows.Add(row);
			}
			return table;
		}

		/// <summary>
		/// Adds the report-specific timeout, form content type, and AdWords headers to requests
		/// sent by the OAuth2 helper.
		/// </summary>
		private void HttpHelper_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
		{
			// Only makeReportRequestPost passes a ReportRequest as state, so other requests
			// through the helper pass through unchanged.
			var state = e.State as ReportRequest;
			if (state != null)
			{
				e.WebRequest.Timeout = TIMEOUT;
				e.WebRequest.ContentType = "application/x-www-form-urlencoded";
				var headers = e.WebRequest.Headers;
				headers["clientCustomerId"] = state.clientCustomerId;
				headers["developerToken"] = state.developerToken;
				// These flags ask the report service to omit the summary but keep the header.
				headers["skipReportSummary"] = "true";
				headers["skipReportHeader"] = "false";
			}
		}

		/// <summary>
		/// Request state passed through the OAuth2 helper so that HttpHelper_ConfigureRequest can
		/// tell a report download apart and set its headers.
		/// </summary>
		private class ReportRequest
		{
			internal string clientCustomerId;
			internal string developerToken;
			internal string refresh_token;
		}

		/// <summary>
		/// POSTs postData to the report download URL with a fresh access token and returns the raw
		/// response for the strategy to stream, turning any WebException into an
		/// APIConnectorException.
		/// </summary>
		private IHttpHelperBasicResponse makeReportRequestPost(RequestPackage r, Inputs i, string postData, IReportStrategy report)
		{
			var xmlResult = APIConnectorInterfaces.Helpers.Xml.CreateSafeXmlDocument();
			try
			{
				string token = _oauth2APIHelper.GetCurrentToken(i.refresh_token, false).AccessToken;
				var response = _oauth2APIHelper.RequestWithAccessToken(eHTTPMethod.POST, REPORT_DOWNLOAD_URL, token, postData
					, new ReportRequest { refresh_token = i.refresh_token, developerToken = i.developerToken, clientCustomerId = i.clientId }
					, TrackingInfo.Table(r.TableName));

				return response;
			}
			catch (WebException ex)
			{
				var responseDetails = new APIConnectorInterfaces.HTTP_and_Authorisation.WebExceptionDetails(ex);
				string responseText = responseDetails.ResponseBody;
				// An XML error body is read for its ApiError element; each child becomes "name:
				// text", and these are joined with commas into the message.
				if (!string.IsNullOrEmpty(responseText) && responseText.StartsWith("<?xml"))
				{
					xmlResult.LoadXml(responseText);
					// Extract error from XML
					var errors = new List<string>();
					foreach (XmlNode node in xmlResult.SelectSingleNode("//ApiError").ChildNodes)
					{
						errors.Add(node.Name + ": " + node.InnerText);
					}
					throw new APIConnectorException("Error downloading AdWords report: " + string.Join(",", errors), ex);
				}
				else
				{
					// Bodies that are empty or not XML give a generic message, with the original
					// exception kept as the inner exception.
					throw new APIConnectorException("Error downloading AdWords report.", ex);
				}
			}
		}

		/// <summary>
		/// Columns that AdWordsHelpers.IsDate flags get one extra date field parsed with the
		/// YYYY-MM-DD pattern; any other column gets null.
		/// </summary>
		public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
		{
			if (AdWordsHelpers.IsDate(tableName, columnName))
			{
				return new string[] { APIConnectorInterfaces.GetAdditionalFieldsHelper.Date(columnName, "YYYY-MM-DD", qualifier, columnName) };
			}
			return null;
		}

		public override IEnumerable<UsefulLink> GetAPIChangeLog()
		{
			return UsefulLink.Single("AdWords API Release Notes", "https://developers.google.com/adwords/api/docs/reference/", "");
		}

		public override IEnumerable<UsefulLink> GetAPIDocs()
		{
			return UsefulLink.Single("Reporting API", "https://developers.google.com/adwords/api/docs/guides/reporting", "");
		}

		public override IRequiredPermissions GetRequiredPermissions()
		{
			// The OAuth endpoints plus a wildcard for the AdWords API host, with the wildcard
			// added only if not already present.
			return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray()).AddIfNotPresent("https://adwords.google.com/api/adwords/*");
		}

		public override IEnumerable<UsefulLink> GetAPITermsOfUse()
		{
			return UsefulLink.Single("AdWords API Terms and Conditions", "https://developers.google.com/adwords/api/docs/terms", "");
		}

		public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
		{
			return UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);
		}

		public override string GetRSSFeedForAPI()
		{
			return "http://feeds.feedburner.com/blogspot/lQlzL";
		}

		public override IEnumerable<UsefulLink> GetAPIStatusPage()
		{
			return UsefulLink.Single("Ads Status Dashboard", "https://ads.google.com/status", "");
		}

		public override ePriceBand GetPriceBand()
		{
			return ePriceBand.StandardPlus;
		}

		public override string LefAttributeName => "GOOGLEADWORDS";
	}
}
