using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace MSCRMConnectorV2
{
    public class MSCRMConnectorV2 : APIConnectorBase
    {
        #region Overrides of APIConnectorBase

        private const string API_VERSION = "v9.0";
        private const int DEFAULT_PAGE_SIZE = 5000;

        /// <summary>
        /// The keys are the values shown in the prompt drop-down. NoPrompt maps to null, so no
        /// prompt value is passed to MscrmOAuth2.ClientDetails.
        /// </summary>
        static readonly Dictionary<string, string> PromptKeyValuePairs = new Dictionary<string, string>
        {
            {CONSTS.NoPrompt, null},
            {CONSTS.ConsentPrompt, CONSTS.ConsentPrompt},
            {CONSTS.SelectAccountPrompt, CONSTS.SelectAccountPrompt},
        };


        /// <summary>
        /// Params that need to be declared at the global level.
        /// </summary>
        ParameterSimple pBaseUrl, pPrompt, pEntitySetName, pFetchXML, pMaxRows;
        ParameterOAuth2Token _pOauthToken;
        IOAuth2ImplementationRefreshToken _oauth2Implementation;
        IOAuth2WithRefreshTokenAPIHelper _httpAPI;

        // Name of the connector and link to online help
        public override string Name => "Garvovex Microsoft Dynamics CRM Connector V2";
        public override string HelpUrl => ConvertHelpIdToURL("helpid:MSCRM_connectorv2");

        protected override void PopulateTableSet(TableSet ts)
        {
            // ClientId and Secret are retrieved from the connector settings
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);

          

            // Create the Custom OAuth implementation
            Func<MscrmOAuth2.ClientDetails> factory = () =>
            {
                string baseUrl = Settings.GetSetting("baseUrl") as string;
                if (string.IsNullOrWhiteSpace(baseUrl))
                    throw new APIConnectorException("No " + pBaseUrl.Label + " set", this);

                var promptSetting = Settings.GetSetting(CONSTS.PromptSettingKey) as string;
                // A blank prompt setting falls back to consent, which matches the parameter's
                // default. Any other value must be one of the dictionary keys.
                if (string.IsNullOrWhiteSpace(promptSetting))
                {
                    promptSetting = CONSTS.ConsentPrompt;
                }

                if (!PromptKeyValuePairs.ContainsKey(promptSetting))
                {
                    throw new APIConnectorException(string.Format("Could not find key '{0}' in valid prompt values.", promptSetting), this);
                }
                var prompt = PromptKeyValuePairs[promptSetting];

                return new MscrmOAuth2.ClientDetails(baseUrl, prompt);
            };

            _oauth2Implementation = new MscrmOAuth2(clientId, clientSecret, factory, HostServices.APICallTracker, this.Logger);

            // Create the APIHelper that will be used for all the API calls
            _httpAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

            // This handler runs for every request made through _httpAPI, including token and
            // WhoAmI calls, and branches on whether the request carries a PostState.
            _httpAPI.ConfigureRequest += onConfigureRequest;


            // Create the "Get OAuth Code" param. This is the ONE-TIME ONLY first part in order to retrieve the "refresh token".
            // IMPORTANT: Ensure that all the required params are configured as dependent params on this parameter!
            _pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            pBaseUrl = new ParameterSimple("baseUrl")
            {
                Label = "Base URL",
                ParameterMode = eInputParameterMode.Mandatory,
                Type = eInputParameterType.String,
                Notes = "e.g. https://YOUR-DOMAIN.crm.dynamics.com",
                IsConnectionParam = true
            }
            .AddValidationRule(new HttpHttpsValidationRule(HostServices.Environment.IsRunningIntegratedInSense))
            .AddValidationRule(new BlockLocalhostUrlValidationRule(HostServices.Environment.IsRunningIntegratedInSense || !HostServices.Environment.AllowLocalHostAccess));

            // Changing the base URL or prompt means a new token has to be obtained, so both are
            // registered as dependents of the token parameter.
            _pOauthToken.DependentParameters.Add(pBaseUrl);

            pPrompt = new ParameterSimple(CONSTS.PromptSettingKey)
            {
                Label = "Prompt / consent level",
                ParameterMode = eInputParameterMode.Mandatory,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.DropDown,
                DefaultValue = CONSTS.ConsentPrompt,
                InitialUIValue = CONSTS.ConsentPrompt,
                Notes = "The default behaviour is to prompt for consent. If your admin has already granted permission for you, use '" + CONSTS.NoPrompt + "'.",
                IsConnectionParam = true
            }
            .SetPossibleValues(PromptKeyValuePairs
                   .Select(kvp => kvp.Key)
                   .ToArray());

            _pOauthToken.DependentParameters.Add(pPrompt);

            pEntitySetName = new ParameterSimple("entitySetName")
            {
                Label = "Entity set name",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "The entity set name you want to query e.g. 'accounts'. It is used to build the URL for the API request e.g. https://YOUR-DOMAIN.crm.dynamics.com/api/data/v9.0/accounts?fetchXml=... Note that this needs to be correctly pluralised. You can retrieve valid values using the ListEntities table.",
            };

            // Only letters, digits and underscores are allowed, because the name is put directly
            // into the request path without encoding.
            pEntitySetName.AddValidationRule(new RegexValidationRule("^[a-zA-Z0-9_]*$", pEntitySetName.Label + " can only consist of alpha-numeric and underscore characters"));

            // Create the Inputs
            pFetchXML = new ParameterSimple("fetchXML")
            {
                ParameterMode = eInputParameterMode.Optional,
                Label = "FetchXML",
                Notes = "Fetch is a proprietary query language that is used in Microsoft Dynamics CRM.",
                Type = eInputParameterType.Ex,
                UiType = eParameterExUIType.LargeMultiline,
                InputHeight = 500
            };

            // Create the Max Rows Input
            pMaxRows = new ParameterSimple("maxRows")
            {
                ParameterMode = eInputParameterMode.Optional,
                Label = "Max Rows",
                Notes = "Useful if you want to just return a few results to be able to generate the load request.",
                Minimum = 1,
                Maximum = 1000000,
                Type = eInputParameterType.Int
            };

            // Define the tables

            // The "CanAuthenticate" Connection Check table
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pBaseUrl)
                .AsOptional(pPrompt)
                .AsRequired(_pOauthToken)
                .SetNotes("Note only business accounts are supported. Access can be revoked from 'Enterprise applications' in Azure Portal.");

            // The "ListEntities" table
            ts.AddTableDefinition("ListEntities")
                .SetSchemaless(eSchemaErrorMode.IgnoreSchemaErrorsWithReasonableFieldLengths)
                    .AsRequired(pBaseUrl, _pOauthToken)
                .SetNotes("Returns a complete list of all the entity sets that are available for your organisation.");

            // The "FetchXML" table
            ts.AddTableDefinition("FetchXML")
                .SetSchemaless(eSchemaErrorMode.IgnoreSchemaErrorsWithReasonableFieldLengths)
                .AsRequired(pBaseUrl, _pOauthToken, pEntitySetName, pFetchXML)
                .AsOptional(pMaxRows)
                .SetNotes
                (
                "Allows you to run a <a href='https://docs.microsoft.com/en-gb/powerapps/developer/common-data-service/use-fetchxml-construct-query' target='_blank'>FetchXML</a> query."
                 + "<br />"
                 + "<br />"
                 + "<a href='https://docs.microsoft.com/en-gb/powerapps/developer/common-data-service/use-fetchxml-construct-query' target='_blank'>FetchXML</a> is a proprietary query language that is used in Common Data Service. It’s based on a schema that describes the capabilities of the language. The FetchXML language supports similar query capabilities as query expressions."
                );

            // Other data page
            ts.AddTableDefinition("OtherData")
                .SetNotes("Please contact us if there is other data in MS CRM you would like to be able to access.");

        }

        /// <summary>
        /// Resposible for configuring the request before it is sent
        /// </summary>
        /// <remarks>Used as we have to make lots of calls, and add some special config that is not applicable to the other requests.</remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            // if we are doing a multi-part/mixed request. In order to do this we need to amend the Content Type
            var state = e.State as PostState;
            if (state != null)
            {
                // Batch posts are told apart from plain GETs by a PostState in e.State. The
                // boundary in this header has to use the same id as the "--batch_" lines written
                // into the body, or the server cannot split the parts. The OData headers are
                // skipped here because the inner GET carries its own.
                e.WebRequest.ContentType = "multipart/mixed;boundary=batch_" + state.BatchId;
                return;
            }

            // this request isn't a batch
            e.WebRequest.Headers.Add("OData-MaxVersion: 4.0");
            e.WebRequest.Headers.Add("OData-Version: 4.0");
            e.WebRequest.Accept = "application/json";
        }

        class PostState
        {
            internal string BatchId;
        }

        /// <summary>
        /// Routes the request to the correct code to retrieve the requested data.
        /// </summary>
        /// <param name="r">The request package.</param>
        protected override void onRequestTable(RequestPackage r)
        {
            // Get the values of the query-time parameters.
            Inputs i = new Inputs();

            // Parameter current values are shared across the connector, so they are read inside
            // this thread-safe callback and copied into a local Inputs before any request runs.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.refresh_token = _pOauthToken.refresh_token;
                i.baseUrl = this.pBaseUrl.CurrentValue;
                i.entitySetName = this.pEntitySetName.CurrentValue;
                i.fetchXML = this.pFetchXML.CurrentValue;
                i.maxRows = this.pMaxRows.CurrentValueAsInt();

                // In Garvovex Sense preview the row limit is capped at SENSE_PREVIEW_ROW_LIMIT. A
                // missing maxRows or one above the cap is replaced by the cap, and smaller values
                // are kept.
                if (HostServices.Environment.IsRunningIntegratedInSense && r.Environment == eEnvironment.Preview)
                {
                    i.maxRows = i.maxRows.HasValue && i.maxRows.Value <= CONSTS.SENSE_PREVIEW_ROW_LIMIT ? i.maxRows.Value : CONSTS.SENSE_PREVIEW_ROW_LIMIT;
                }

            }// end of ValidateAndUpdateParameterCurrentValuesThreadSafe()
            );// end of code passed to  ValidateAndUpdateParameterCurrentValuesThreadSafe().

            // This table re-uses parameters that were declared at the form level (to prevent duplication).
            // Work out which table has been requested and fetch that data
            switch (r.TableName)
            {
                case "CanAuthenticate":
                    CanAuthenticate(i.baseUrl, i.refresh_token, r);
                    break;
                case "ListEntities":
                    ListEntities(i, r);
                    break;
                case "FetchXML":
                    FetchXml(i.entitySetName, i.fetchXML, i, r);
                    break;
                case "OtherData":
                    throw new APIConnectorException(GetContactUsMessage(), this);
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        private void CanAuthenticate(string baseUrl, string refreshToken, RequestPackage r)
        {
            using (DataTable dt = DataHelper.CreateEmptyDataTable("authenticated", "error_message"))
            {
                // With no refresh token there is nothing to call, so the table reports "false"
                // without making a network request.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    dt.Rows.Add("false", "No refresh_token found.");
                }
                else
                {
                    try
                    {
                        string url = ConnectorHelpers.ConcatenateUrls(baseUrl, "/api/data/v9.0/WhoAmI");
                        // Only success matters here, and the body is discarded. Any failure is
                        // reported as a row with "false" and a message instead of being thrown,
                        // which is what the connection check table expects.
                        _httpAPI.GetWithRefreshToken(url, refreshToken, TrackingInfo.Table(r.TableName)).ReadString();
                        dt.Rows.Add("true", "NA");
                    }
                    catch (Exception ex)
                    {
                        var webExDetails = WebExceptionDetails.FindAndParseWebException(ex);
                        if (webExDetails != null)
                        {
                            dt.Rows.Add("false", webExDetails.GetAsSummaryString());
                        }
                        else
                        {
                            dt.Rows.Add("false", ex.Message);
                        }
                    }
                }

                // write the data - ensure that we Flush!
                r.WriteSingle(dt);
            }
        }

        private void ListEntities(Inputs i, RequestPackage r)
        {
            using (DataTable dt = new DataTable())
            {
                string url = ConnectorHelpers.ConcatenateUrls(i.baseUrl, "/api/data/v9.0/");
                var result = _httpAPI.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName)).ReadString();
                dynamic l = Json.FromJson(result);

                dt.Columns.Add("name");
                dt.Columns.Add("kind");
                dt.Columns.Add("url");
                var valuesObjectsArray = l.value;
                // The service document's value array lists the entity sets. Each entry's name is
                // the value that goes into the Entity set name parameter.
                foreach (var o in valuesObjectsArray)
                {
                    var dataRow = dt.NewRow();
                    dataRow["name"] = o.name;
                    dataRow["kind"] = o.kind;
                    dataRow["url"] = o.url;

                    dt.Rows.Add(dataRow);
                }// end of foreach entity

                // write the data - ensure that we Flush!
                r.Write(dt);
            }// end of using datatable
        }

        private void FetchXml(string entitySetName, string fetchXml, Inputs i, RequestPackage r)
        {
            int page = 1;
            string cookie = "";
            Dictionary<string, string> colNameMapping = new Dictionary<string, string>();

            // used to identify if we get more rows than we have requested
            int rowCount = 0;
            try
            {
                using (var dt = new DataTable())
                {
                    while (true)
                    {
                        var url = entitySetName.Trim();
                        // page++ sends the current number and then advances it. The first request
                        // asks for page 1 with an empty cookie, and the next asks for page 2 with
                        // the cookie from page 1. The server relies on this pairing to continue
                        // from where the last page ended.
                        var encodedSafeFetchXml = Web.UrlEncode(AddAnnotations(fetchXml, cookie, page++, DEFAULT_PAGE_SIZE));
                        var url2 = ConnectorHelpers.ConcatenateUrls(i.baseUrl, "/api/data/v9.0/" + url + "?fetchXml=" + encodedSafeFetchXml);
                        var url3 = ConnectorHelpers.ConcatenateUrls(i.baseUrl, "/api/data/v9.0/$batch");

                        // create a random boundary used to separate the body parts of the announcement message
                        string guid = Guid.NewGuid().ToString();
                        // A new GUID per request keeps the boundary from appearing inside the
                        // encoded query. The closing marker is the same boundary with "--" added
                        // at the end.
                        string boundary = "--batch_" + guid;
                        string closingBoundaryMarker = "--batch_" + guid + "--";

                        // There is a specifc format required for the post content
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(boundary);
                        sb.AppendLine("Content-Type: application/http");
                        sb.AppendLine("Content-Transfer-Encoding: binary");
                        // The blank line after the part headers, and the one after the inner
                        // request headers, are required by the multipart and HTTP formats.
                        // Removing either breaks how the batch is parsed.
                        sb.AppendLine();
                        sb.AppendLine("GET " + url2 + " HTTP/1.1");
                        sb.AppendLine("Content-Type: application/json");
                        sb.AppendLine("OData-Version: 4.0");
                        sb.AppendLine("OData-MaxVersion: 4.0");
                        // This asks for every annotation, which includes the paging cookie and the
                        // formatted-value and lookup suffixes that ConvertIfNecessary later
                        // renames.
                        sb.AppendLine("Prefer: odata.include-annotations=\"*\"");
                        sb.AppendLine();
                        sb.AppendLine(closingBoundaryMarker);
                        var postContent = sb.ToString();

                        PostState state = new PostState { BatchId = guid };
                        // By now page has already been incremented, so the tracking info records
                        // the next page number rather than the one being fetched (2 for the first
                        // request).
                        var result = _httpAPI.MakeRequestWithRefreshToken(eHTTPMethod.POST, url3, i.refresh_token, postContent, state, TrackingInfo.TableAndPage(r.TableName, page)).ReadString();

                        /* The responses look like this, crude parsing ensues!
                         
                                 --batchresponse_5decb235-8738-421f-931d-6b97494581a2
                                 Content-Type: application/http
                                 Content-Transfer-Encoding: binary

                                 HTTP/1.1 200 OK
                                 Content-Type: application/json; odata.metadata=minimal; odata.streaming=true
                                 OData-Version: 4.0

                                 {"@odata.context":"https://contoso.crm.dynamics.com/api/data/v9.0/$metadata#accounts(name,address1_city)","@Microsoft.Dynamics.CRM.totalrecordcount":-1,"@Microsoft.Dynamics.CRM.totalrecordcountlimitexceeded":false,"@Microsoft.Dynamics.CRM.globalmetadataversion":"5913209","value":[{"@odata.etag":"W/\u002256032\u0022","name":"Fourth Coffee (sample)","address1_city":"Shanghai","accountid":"c53b58e4-64d0-e911-a822-000d3a10498d"}]}
                                 --batchresponse_5decb235-8738-421f-931d-6b97494581a2--
                             */

                        dynamic x = Json.FromJson(result.Substring(result.IndexOf('{'), result.LastIndexOf('}') + 1 - result.IndexOf('{')));
                        // Each page can hold up to DEFAULT_PAGE_SIZE (5000) records. The inner
                        // break below only leaves this loop, so the outer check after the write is
                        // still needed to stop asking for further pages.
                        foreach (var resultVal in x.value)
                        {
                            var dataRow = dt.NewRow();

                            foreach (var k in resultVal.Children())
                            {
                                string colName = k.Name;
                                // Keys beginning with "@odata." (for example the etag) are
                                // per-record metadata and are not turned into columns. Other
                                // annotation keys are kept under renamed columns.
                                if (!colName.StartsWith("@odata."))
                                {
                                    colName = ConvertIfNecessary(colName, colNameMapping);

                                    // The schema grows as new keys appear. Earlier rows have no
                                    // value in a column added later, and a key missing from some
                                    // records leaves that cell empty.
                                    AddColIfNotPresent(colName, dt);
                                    dataRow[colName] = k.Value;
                                }
                            }

                            dt.Rows.Add(dataRow);

                            rowCount++;
                            if (i.maxRows.HasValue && rowCount >= i.maxRows)
                                break;
                        }

                        r.Write(dt);
                        // Rows are cleared after each page, but columns are not, so the next page
                        // writes with every column found so far.
                        dt.Rows.Clear();

                        if (i.maxRows.HasValue && rowCount >= i.maxRows)
                            break;

                        if (r.Progress.Cancelled)
                            break;

                        // The paging cookie comes back wrapped in xml, e.g.
                        // <cookie pagingcookie="%253cpaging%2bcookie%2blength%253d%2522153000%2d000005418325%...ENCODED STUFFF
                        var cookieContent = x["@Microsoft.Dynamics.CRM.fetchxmlpagingcookie"];
                        // When the cookie annotation is missing or empty, this is the last page.
                        if (cookieContent == null || string.IsNullOrEmpty(cookieContent.Value))
                            break;

                        var cookieXml = Xml.CreateSafeXmlDocument();
                        cookieXml.LoadXml(cookieContent.Value);
                        // The pagingcookie attribute value is URL-encoded twice, so it is decoded
                        // twice to get the raw XML that AddAnnotations puts back as paging-cookie.
                        // If the node or attribute is missing, cookie becomes whatever UrlDecode
                        // returns for null. AddAnnotations then leaves out the cookie attribute
                        // only if that result is null or empty.
                        cookie = Web.UrlDecode(Web.UrlDecode(cookieXml.SelectSingleNode("cookie")?.Attributes["pagingcookie"]?.Value));
                    }
                } // end of datatable
            }
            catch (Exception ex)
            {
                var exSummary = GetExceptionSummary(ex);
                // If the service's own error message can be pulled from the response body, it is
                // added to the exception. Otherwise the original exception is rethrown with its
                // stack intact.
                if (!string.IsNullOrEmpty(exSummary))
                {
                    throw new APIConnectorException(exSummary, exSummary, this, ex);
                }

                // default
                throw;
            }
        }
        #endregion

        // Attempts to fetch an error message from the response message in the body of the webexception
        private static string GetExceptionSummary(Exception ex)
        {
            try
            {
                var webExDetails = WebExceptionDetails.FindAndParseWebException(ex);
                if (webExDetails != null && webExDetails.ResponseBody != null)
                {
                    var bodyText = webExDetails.ResponseBody;
                    // Error bodies are cut down to the outermost braces, the same way as batch
                    // responses. Any failure here, such as no JSON or no error.message, falls
                    // through to the swallowing catch and returns null.
                    dynamic x = Json.FromJson(bodyText.Substring(bodyText.IndexOf('{'), bodyText.LastIndexOf('}') + 1 - bodyText.IndexOf('{')));
                    if (x != null)
                    {
                        var msg = x.error.message.Value as string;
                        if (!string.IsNullOrEmpty(msg))
                        {
                            return string.Format("{0} {1}", ex.Message, msg);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // swallow
            }

            return null;
        }

        /// <summary>
        /// This rewrites the user's FetchXML root element with the paging attributes for one
        /// request. If the query already has page, count or paging-cookie attributes, the result
        /// depends on how XmlAttributeCollection.Append handles a name that is already present.
        /// </summary>
        private string AddAnnotations(string xml, string cookie, int page, int count)
        {
            XmlDocument fetchXmlDoc = Xml.CreateSafeXmlDocument();
            // security note: we need to do this to add the paging attributes supplied by microsoft that we pass back
            using (XmlTextReader textReader = new XmlTextReader(new StringReader(xml)))
            {
                // prohibit doctype declarations
                textReader.DtdProcessing = DtdProcessing.Prohibit;
                fetchXmlDoc.Load(textReader);
            }

            XmlAttributeCollection coll = fetchXmlDoc.DocumentElement.Attributes;
            // The first page has no cookie, so the attribute is left out rather than sent empty.
            if (!String.IsNullOrEmpty(cookie))
            {
                XmlAttribute pagingAttr = fetchXmlDoc.CreateAttribute("paging-cookie");
                pagingAttr.Value = cookie;
                coll.Append(pagingAttr);
            }

            XmlAttribute pageAttr = fetchXmlDoc.CreateAttribute("page");
            pageAttr.Value = Convert.ToString(page);
            coll.Append(pageAttr);

            XmlAttribute countAttr = fetchXmlDoc.CreateAttribute("count");
            countAttr.Value = Convert.ToString(count);
            coll.Append(countAttr);

            // This asks the server to include the total record count annotation in each page.
            XmlAttribute totalAttr = fetchXmlDoc.CreateAttribute("returntotalrecordcount");
            totalAttr.Value = "true";
            coll.Append(totalAttr);

            var sb = new StringBuilder();
            // security note: we need to do this to add the paging attributes supplied by microsoft that we passed back in
            using (XmlTextWriter textWriter = new XmlTextWriter(new StringWriter(sb)))
            {
                fetchXmlDoc.WriteTo(textWriter);
                textWriter.Close();
            }

            return sb.ToString();
        }

        private void AddColIfNotPresent(string colName, DataTable dt)
        {
            if (!dt.Columns.Contains(colName))
                dt.Columns.Add(colName);
        }

        /// <summary>
        /// The name mapping is cached for each query, so every original key is rewritten only once
        /// and always maps to the same column. Null returns null without being cached.
        /// </summary>
        private string ConvertIfNecessary(string colName, Dictionary<string, string> colNameMapping)
        {
            if (colName == null)
                return null;

            if (colNameMapping.ContainsKey(colName))
                return colNameMapping[colName];

            var orig = colName;
            // within the body are some potentially disallowed column names
            colName = colName.Replace("@Microsoft.Dynamics.CRM.lookuplogicalname", "_LookupLogicalName");
            colName = colName.Replace("@Microsoft.Dynamics.CRM.associatednavigationproperty", "_AssociatedNavigationProperty");
            colName = colName.Replace("@OData.Community.Display.V1.FormattedValue", "_FormattedValue");
            colName = colName.Replace("@OData.Community.Display.V1.AttributeName", "_AttributeName");

            colNameMapping.Add(orig, colName);
            return colName;
        }

        #region Helpers

        /// <summary>
        /// Returns usefull links to refer to while building the connector. These show up when creating the connector.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://docs.microsoft.com/en-us/powerapps/developer/common-data-service/webapi/overview", "");
        }

        /// <summary>
        /// Returns usefull links to refer to while building the connector. These show up in the Connector wizard when creating the connector.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("API Status", "https://status.office365.com/", "");
        }

        /// <summary>
        /// Returns the price band for the connector
        /// </summary>
        public override ePriceBand GetPriceBand() => ePriceBand.FreeConnectorMedium;
        #endregion Helpers

        #region Inner Classes

        /// <summary>
        /// Encapsulates the possible inputs into the connector. Makes it a tiny bit neater when having
        /// to send alot of inputs between methods.
        /// </summary>
        /// <remarks>Use approproprate datatypes for properties.</remarks>
        private class Inputs
        {
            internal string refresh_token;
            internal string baseUrl;
            internal string entitySetName;
            internal string fetchXML;
            internal int? maxRows;
        }

        #endregion Inner Classes
    }
}
