/*
 * Exposes the Jira REST API (version 2) as a set of host tables. PopulateTableSet must run first:
 * it creates the parameter objects, defines the tables and hooks the shared HTTP helper.
 * onRequestTable then copies the current parameter values into a per-request Inputs object, builds
 * an endpoint URL and hands it to WriteLoopedTable. WriteLoopedTable pages through the responses,
 * converts each JSON page to XML and passes the selected nodes to WriteNodes, which writes them in
 * one of three modes. Every GET goes through MakeRequest, whose BasicAuth state lets
 * OnConfigureRequest add the Authorization header. GetProjects and RunCommand feed the project
 * dropdown, and the remaining overrides supply metadata.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using APIConnectorInterfaces.Tables_and_Data;

namespace JIRAConnector
{
    public class JIRAConnector : APIConnectorBase, ICanRunCommand
    {
        #region Constants, Enums, Properties, Vars etc.

        public override string APIVersion => "2";

        //Metadata for Search UI
        public override string Name => "Garvovex JIRA Connector";
        public override string HelpUrl => ConvertHelpIdToURL("helpid:JIRA_connector");
        
        /// <summary>
        /// Parameter objects shared by every table definition; PopulateTableSet assigns them, and
        /// onRequestTable reads their CurrentValue only inside the thread-safe validation callback.
        /// </summary>
        private ParameterSimple pBaseUrl;
        private ParameterSimple pUserName;
        private ParameterSimple pPassword;
        private ParameterSimple pProjectIdOrKey;
        private ParameterSimple pIssueIdOrKey;
        private ParameterSimple pCreatedBefore;
        private ParameterSimple pCreatedAfter;
        private ParameterSimple pUpdatedBefore;
        private ParameterSimple pUpdatedAfter;
        private ParameterSimple pCustomRequestUrl;
        private ParameterSimple pJqlQuery;
        private ParameterSimple pMaxResults;
        private ParameterSimple pMaxPages;
        private ParameterSimple pCustomFieldIds;
        
        /// <summary>
        /// Shared HTTP helper, assigned in PopulateTableSet; MakeRequest and GetProjects both
        /// depend on it, so neither may run before the table set has been built.
        /// </summary>
        private IHttpHelper _httpHelper;

        /// <summary>
        /// Prefix for every URL built here except CustomRequest, which sends the user's own path on
        /// top of the base URL.
        /// </summary>
        private const string API_ROOT = "/rest/api/2";
        /// <summary>
        /// Used both as a table name and as a switch label, so the definition and the dispatch
        /// cannot drift apart.
        /// </summary>
        private const string CustomFieldsForIssues = "CustomFieldsForIssues";

        /// <summary>
        /// Flattened column names that GetAdditionalFields offers extra timestamp, date and time
        /// fields for; matching is exact and case-sensitive, through List.Contains.
        /// </summary>
        private static readonly IList<string> DATETIME_COLS = new List<string>()
        {
            "created",
            "updated",
            "started",
            "fields_created",
            "fields_updated",
            "fields_lastViewed",
            "fields_resolutiondate"
        };

        /// <summary>
        /// Columns that hold a plain date; GetAdditionalFields derives a date from them with the
        /// YYYY-MM-DD format.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string>()
        {
            "fields_duedate",
        };

        #endregion

        #region Schema Definition
        /**
         * This method is called each time the host wants to use this API Connector. Use it to
         * build the list of tables including required parameters/validation etc. 
         * This should run quickly. Avoid expensive operations such as HTTP requests. This is 
         * even true if the host is going to be running the connector in the test harness which 
         * only uses the hard-coded example table definition returned from ExampleTables.
         * In fact, you should NEVER call IHostServices.GetQlikviewVersion() in this "builder"
         * method as the host might be running a Connector Test or producing the XML documentation,
         * in which case the QV version doesn't have any meaning. Use IHostServices.GetQlikviewVersion()
         * from within onRequestTable.
         */
        protected override void PopulateTableSet(TableSet ts)
        {
            _httpHelper = HostServices.GetHttpHelper();
            // The handler only acts on requests whose state is a BasicAuth object, so it needs to
            // be attached before any request is made from this instance.
            _httpHelper.ConfigureRequest += OnConfigureRequest;

            var generateDropdown = !HostServices.Environment.IsRunningIntegratedInSense; //It's best to avoid making external requests during the connector initial setup, so only use drop downs in QV. Might reconsider going forward.
            
            // Connection parameter with two rules. Both receive the Sense flag, and the localhost
            // rule also receives true when local-host access is disallowed.
            pBaseUrl = new ParameterSimple("baseUrl")
            {
                Label = "Jira base URL",
                ParameterMode = eInputParameterMode.Required,
                Notes = "E.g. https://YOUR-CLOUD-NAME.atlassian.net, https://YOUR-CLOUD-NAME.jira.com",
                IsConnectionParam = true
            }.AddValidationRule
            (
                new HttpHttpsValidationRule(HostServices.Environment.IsRunningIntegratedInSense)
            ).AddValidationRule
            (
                new BlockLocalhostUrlValidationRule((HostServices.Environment.IsRunningIntegratedInSense || HostServices.Environment.AllowLocalHostAccess == false))
            );

            pUserName = new ParameterSimple("username") { Label = "Username / email", ParameterMode = eInputParameterMode.Required, IsConnectionParam = true, Notes = "Username (for Jira Server) or email (for Jira Cloud)" };
            // Marked as encrypted. GetProjects decrypts it with ParamEncryptor outside Sense, and
            // onRequestTable uses CurrentValue as it stands.
            pPassword = new ParameterSimple("passwordEncrypted") { Label = "Password / API token", ParameterMode = eInputParameterMode.Required, UiType = eParameterExUIType.EncryptedString, Encrypted = true, IsConnectionParam = true, Notes = "Password (for Jira Server) or API token (for Jira Cloud)" };

            pProjectIdOrKey = new ParameterSimple("projectIdOrKey")
            {
                Label = "Project id/key",
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Dropdown,
                PossibleValueSource = ParameterSimple.ePossibleValueSource.DynamicallyPopulatedList
            };

            if (generateDropdown)
            {
                // Lazily populated: the lambda calls GetProjects with no connection properties, so
                // the credentials come from Settings when the dropdown is opened.
                pProjectIdOrKey.PopulatePossibleValues = () => pProjectIdOrKey.SetPossibleValues(GetProjects());
            }

            pProjectIdOrKey.AddValidationRule(new PopulateDropdownValidationRule());
            
            pIssueIdOrKey = new ParameterSimple("issueIdOrKey") { Label = "Issue id/key" };

            pCreatedBefore = new ParameterSimple("createdBefore")
            {
                Label = "Created before date",
                Notes = "Return issues created before this date.",
                Type = eInputParameterType.DateTime
            };

            pCreatedAfter = new ParameterSimple("createdAfter")
            {
                Label = "Created after date",
                Notes = "Return issues created after this date.",
                Type = eInputParameterType.DateTime
            };

            // Pairs the created-before date with the created-after date through ValidateStartDate;
            // the updated pair gets the same rule further down.
            pCreatedBefore.AddValidationRule(new ValidateStartDate(pCreatedAfter));

            pUpdatedBefore = new ParameterSimple("updatedBefore")
            {
                Label = "Updated before date",
                Notes = "Return issues updated before this date.",
                Type = eInputParameterType.DateTime
            };

            pUpdatedAfter = new ParameterSimple("updatedAfter")
            {
                Label = "Updated after date",
                Notes = "Return issues updated after this date.",
                Type = eInputParameterType.DateTime
            };

            pUpdatedBefore.AddValidationRule(new ValidateStartDate(pUpdatedAfter));

            pCustomRequestUrl = new ParameterSimple("customRequestUrl") { Label = "Custom request URL", Notes = "e.g. /rest/api/2/search?jql=assignee=username ORDER BY createdDate" };
            pJqlQuery = new ParameterSimple("jqlQuery") { Label = "JQL query", Notes = "e.g. status=closed and Priority=Highest.NOTE: This JQL query doesn't override values from other inputs, it adds values." };
            pMaxResults = new ParameterSimple("maxResults") { Label = "Max results", Type = eInputParameterType.Integer, Minimum = 1, Notes = "Value should be greater than or equal to 1." };
            // Only the CustomRequest table takes this parameter. When it is empty, maxPages is
            // null and the page-limit check in WriteLoopedTable never breaks.
            pMaxPages = new ParameterSimple("maxPages") { Label = "Max pages", Type = eInputParameterType.Integer, Minimum = 1, Notes = "Value should be greater than or equal to 1. Each page requests 50 records. Leave empty for all pages." };

            pCustomFieldIds = new ParameterSimple("customFieldIds")
            {
                Label = "Custom field IDs",
                Notes = "A comma separated list of custom field IDs. e.g. customfield_10070, customfield_10012."
            };


            var connectHtml = "<br/><br/><strong>For Jira Server use username and password.</strong><br/><br/><strong>For Jira Cloud use email and API token.</strong><br/><br/>" +
                              "<strong>Note</strong> that Cloud support for passwords is deprecated - see <a href='https://developer.atlassian.com/cloud/jira/platform/deprecation-notice-basic-auth-and-cookie-based-auth/' target='_blank'>here</a>.";
            
            // The host's connection check reads the "authenticated" and "error_message" columns
            // and treats "true" as success. WriteAuthCheckTable writes exactly these column names,
            // so the two must be changed together.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pBaseUrl, pUserName, pPassword)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) + connectHtml);

            
            ts.AddTableDefinition("Projects")
                .AsRequired(pBaseUrl, pUserName, pPassword)
                .AsOptional(pMaxResults)
                .SetNotes("Returns a list of projects visible to the current user or with anonymous access.");

            // The custom field IDs parameter is offered only here, because only the Issues branch
            // of onRequestTable turns those IDs into extra columns.
            ts.AddTableDefinition("Issues")
                .AsRequired(pBaseUrl, pUserName, pPassword, pProjectIdOrKey)
                .AsOptional(pCreatedAfter, pCreatedBefore, pUpdatedAfter, pUpdatedBefore, pCustomFieldIds, pJqlQuery, pMaxResults)
                .SetNotes("Get all issues for a particular project. For custom field IDs specified, if this is a simple value it will be used as the column value, otherwise the JSON will be converted to XML and that will be used for the column value.");
            
            ts.AddTableDefinition("Fields")
                .AsRequired(pBaseUrl, pUserName, pPassword)
                .SetNotes("Gets information about the available fields. Useful for looking up custom field names.");

            ts.AddTableDefinition(CustomFieldsForIssues)
                .AsRequired(pBaseUrl, pUserName, pPassword, pProjectIdOrKey)
                .AsOptional(pCreatedAfter, pCreatedBefore, pUpdatedAfter, pUpdatedBefore, pJqlQuery, pMaxResults)
                .SetNotes("Gets all custom fields for the issues in a particular project. Note, due to the potentially complex structure of some custom fields this will return a denormalised table.");

            ts.AddTableDefinition("IssuesAsRawXml")
                .AsRequired(pBaseUrl, pUserName, pPassword, pProjectIdOrKey)
                .AsOptional(pCreatedAfter, pCreatedBefore, pUpdatedAfter, pUpdatedBefore, pJqlQuery, pMaxResults)
                .SetIsRaw(TableDefinition.eRawDataType.RawXml)
                .SetNotes("Get all issues as raw XML.");

            // Max results is optional here only when dropdowns are generated, that is, outside
            // Sense.
            ts.AddTableDefinition("Comments")
                .AsRequired(pBaseUrl, pUserName, pPassword, pIssueIdOrKey)
                .AsOptionalIf(generateDropdown, pMaxResults)
                .SetNotes("Get comments for an issue.");

            ts.AddTableDefinition("History")
                .AsRequired(pBaseUrl, pUserName, pPassword, pIssueIdOrKey)
                .SetNotes("Get history for an issue.");

            ts.AddTableDefinition("Worklog")
                .AsRequired(pBaseUrl, pUserName, pPassword, pIssueIdOrKey)
                .SetNotes("Get worklog for an issue.");

            // Raw XML table. The user's URL is sent as typed after the base URL, and page
            // splitting relies on total, startAt and maxResults elements in the response.
            ts.AddTableDefinition("CustomRequest")
                .AsRequired(pBaseUrl, pUserName, pPassword, pCustomRequestUrl)
                .AsOptional(pMaxPages)
                .SetIsRaw(TableDefinition.eRawDataType.RawXml)
                .SetNotes
                (
                   "See <a href='https://docs.atlassian.com/jira/REST/latest/' target='_blank'>API docs</a> to construct a custom request. Note that any parameters e.g. JQL should be URL encoded. Returns results as XML."
                );
        }
        #endregion

        #region Request Processing
        /// <summary>
        /// Runs before every request made by the shared helper. Requests whose state is not a
        /// BasicAuth object get neither a content type nor an Authorization header.
        /// </summary>
        private void OnConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            if (e.State is BasicAuth auth)
            {
                //If the response is being automatically deserialised you'll need to ask for the right format
                e.WebRequest.ContentType = "application/json";
                e.WebRequest.Headers.Add("Authorization", auth.GetAuthHeaderValue());
            }
        }

        /**
         * Requests the data for the specified table 
         */
        protected override void onRequestTable(RequestPackage r)
        {
            //Sense seems to have Table Overrides with the input name text visible. Normalise for Then use selections
            if (r.TableName.EXT_AreSameLetters("AllProjects", true))
                r.TableName = "Projects";

            // The comparison ignores case. After this rename, "AllIssues" is handled exactly like
            // "Issues" in the switch below.
            if (r.TableName.EXT_AreSameLetters("AllIssues", true))
                r.TableName = "Issues";

            //Early evaluations of parameters
            var inputs = new Inputs();
            // The parameters are shared by all requests, so their values are read only inside this
            // callback and copied into a local Inputs object; everything later works on that
            // snapshot.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.baseUrl = pBaseUrl.CurrentValue;
                inputs.username = pUserName.CurrentValue;
                inputs.password = pPassword.CurrentValue;
                // Default streaming mode: each page is written as it arrives.
                // CustomFieldsForIssues switches this off to gather all pages before writing.
                inputs.baseColumnsOnFirstPageOfResults = true;
                inputs.projectIdOrKey = pProjectIdOrKey.CurrentValue;
                inputs.issueIdOrKey = pIssueIdOrKey.CurrentValue;
                inputs.customRequestUrl = pCustomRequestUrl.CurrentValue;
                inputs.createdBefore = pCreatedBefore.CurrentValueAsDate();
                inputs.createdAfter = pCreatedAfter.CurrentValueAsDate();
                inputs.updatedBefore = pUpdatedBefore.CurrentValueAsDate();
                inputs.updatedAfter = pUpdatedAfter.CurrentValueAsDate();
                inputs.jqlQuery = pJqlQuery.CurrentValue;
                inputs.maxResults = pMaxResults.CurrentValueAsInt();
                inputs.maxPages = pMaxPages.CurrentValueAsInt();

                var customFieldIds = pCustomFieldIds.CurrentValue;
                if (!string.IsNullOrEmpty(customFieldIds))
                {
                    // Splits on commas, trims, and keeps only entries that start with
                    // "customfield_". For example, "customfield_10070, summary, customfield_10012"
                    // gives two IDs, and "summary" is silently dropped.
                    var customIds = customFieldIds.Split(',').Select(id => id.Trim()).Where(id => id.StartsWith("customfield_"));
                    inputs.customFieldIds = customIds.ToList();
                }
                else
                {
                    // An empty list rather than null, so the Issues branch can call Any() without
                    // a null check.
                    inputs.customFieldIds = new List<string>(0);
                }
            });
            
            // Username and password are required for every table, and the base URL for all tables
            // except one named "OtherData". The check fails before any request is made, shows a
            // balloon and throws.
            if (string.IsNullOrEmpty(inputs.username) || string.IsNullOrEmpty(inputs.password) || (string.IsNullOrEmpty(inputs.baseUrl) && !r.TableNameIsOneOf("OtherData")))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                throw new APIConnectorException("No username or password found for " + Name, this);
            }

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, inputs);
                    break;

                case "Projects":
                    var projectsUrl = $"{API_ROOT}/project?expand=description,lead,url";
                    // The projects endpoint returns a bare JSON array. WriteLoopedTable wraps it
                    // as {"Projects": [...]}, which is why the node selector is "//Projects".
                    WriteLoopedTable(projectsUrl, r, inputs, SELS_Simple.Projects, "//Projects", eTableMode.SelsOnly);
                    break;

                case "Issues":
                case "IssuesAsRawXml":
                case CustomFieldsForIssues:
                {
                    //Convert some params into JQL
                    string jql = 
                        Param.Get(new Param("jql", BuildJql(
                            new JqlIdOperation("project", "=", inputs.projectIdOrKey),
                            new JqlDateOperation("created", ">", inputs.createdAfter),
                            new JqlDateOperation("created", "<", inputs.createdBefore),
                            new JqlDateOperation("updated", ">", inputs.updatedAfter),
                            new JqlDateOperation("updated", "<", inputs.updatedBefore)),
                        true));
                    
                    // The jql query-string text from Param.Get is appended straight after /search,
                    // so both the later " AND " and NextPage's startAt are added to this one query
                    // string.
                    var issuesUrl = $"{API_ROOT}/search{jql}";

                    if (!string.IsNullOrEmpty(inputs.jqlQuery))
                    {
                        // The user's JQL is URL-encoded and joined with AND, so it narrows the
                        // generated filter and never replaces it.
                        issuesUrl = $"{issuesUrl} AND {Web.UrlEncode(inputs.jqlQuery)}";
                    }

                    switch (r.TableName)
                    {

                        case "Issues":
                        {
                            var issuesSelectors = SELS_Simple.Issues;

                            //If we have custom fields selected, add them to the selectors
                            if (inputs.customFieldIds.Any())
                            {
                                // A new list is built from CreateIssuesSels so the custom columns
                                // do not touch the shared SELS_Simple.Issues selectors.
                                var selectorsWithCustomFields = SELS_Simple.CreateIssuesSels().ToList();
                                foreach (var customFieldId in inputs.customFieldIds)
                                {
                                    // The lambda reads this per-iteration copy, so each selector
                                    // looks up its own field ID when it runs.
                                    var capturedCustomId = customFieldId;
                                    selectorsWithCustomFields.Add(new SelectorFunction($"fields_{customFieldId}_XML")
                                    {
                                        GetValue = (n, nm) => n.SelectSingleNode($"fields/{capturedCustomId}")?.InnerXml
                                    });
                                }

                                issuesSelectors = selectorsWithCustomFields;
                            }

                            WriteLoopedTable(issuesUrl, r, inputs, issuesSelectors, "//issues", eTableMode.SelsOnly);
                            break;
                        }

                        case CustomFieldsForIssues:
                            // Every page is gathered first and written once at the end, so the
                            // flattened table is built from all issues together and not page by
                            // page.
                            inputs.baseColumnsOnFirstPageOfResults = false;
                            WriteLoopedTable
                            (
                                issuesUrl,
                                r, 
                                inputs,
                                null,
                                "//issues", 
                                eTableMode.Flatten,
                                leaveOnlyPopulatedCustomFieldNodesAndKeyNodes
                            );
                            break;

                        case "IssuesAsRawXml":
                            // Each issue node is written as raw XML between this opening tag and
                            // the closing tag below, giving one well-formed document.
                            r.WriteRawXml("<DATA>");
                            inputs.baseColumnsOnFirstPageOfResults = true;
                            if (r.Environment == eEnvironment.SenseHub)
                            {
                                //Look to reduce the number of records requested from the server.
                                inputs.maxResults = Math.Min(inputs.maxResults ?? 50, 50);
                            }

                            WriteLoopedTable(issuesUrl, r, inputs, null, "//issues", eTableMode.Raw);
                            r.WriteRawXml("</DATA>");
                            break;
                    }

                    break;
                }

                case "Fields":
                    var fieldsUrl = $"{API_ROOT}/field";
                    WriteLoopedTable(fieldsUrl, r, inputs, SELS_Simple.IssueFields, "//Fields", eTableMode.SelsOnly);
                    break;

                case "Worklog":
                    var worklogUrl = $"{API_ROOT}/issue/{Web.UrlEncode(inputs.issueIdOrKey)}/worklog";
                    WriteLoopedTable(worklogUrl, r, inputs, SELS_Simple.Worklog, "//worklogs", eTableMode.SelsOnly);
                    break;

                case "Comments":
                    var commentUrl = $"{API_ROOT}/issue/{Web.UrlEncode(inputs.issueIdOrKey)}/comment";
                    WriteLoopedTable(commentUrl, r, inputs, SELS_Simple.Comments, "//comments", eTableMode.SelsOnly);
                    break;

                case "History":
                    // Asks only for the summary field plus the expanded changelog, and the rows
                    // come from each history entry's items.
                    var historyUrl = $"{API_ROOT}/issue/{Web.UrlEncode(inputs.issueIdOrKey)}?fields=summary&expand=changelog";
                    WriteLoopedTable(historyUrl, r, inputs, SELS_Simple.History, "//histories/items", eTableMode.SelsOnly);
                    break;

                case "CustomRequest":
                    r.WriteRawXml("<DATA>");
                    inputs.baseColumnsOnFirstPageOfResults = true;

                    if (r.Environment == eEnvironment.SenseHub)
                    {
                        //Look to reduce the number of records requested from the server.
                        inputs.maxResults = Math.Min(inputs.maxResults ?? 50, 50);
                    }

                    // The pages are converted with PAGE as the root element, so "//PAGE" selects
                    // each page's whole document, and every page is written intact as one raw XML
                    // block.
                    WriteLoopedTable(inputs.customRequestUrl, r, inputs, null, "//PAGE", eTableMode.Raw, null, "PAGE");
                    r.WriteRawXml("</DATA>");
                    break;

                default:
                    // Any table name not handled above, including a new definition added without a
                    // case here, fails at request time.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Builds the project dropdown entries. When no project keys can be read, it returns a
        /// single troubleshooting entry from GetMissingCredentialsDropdown instead of throwing.
        /// </summary>
        private PossibleParameterValue[] GetProjects(NameValueCollection connectionProperties = null)
        {
            var troubleshootList = new List<PossibleParameterValue>();
            // Credentials come from connectionProperties when given, otherwise from Settings.
            var (baseUrl, username, passwordEncrypted) = GetCredentials(connectionProperties);
            // The request goes ahead when at least one of the three values is present, not only
            // when all three are.
            if(string.IsNullOrEmpty(baseUrl) == false || string.IsNullOrEmpty(username) == false || string.IsNullOrEmpty(passwordEncrypted) == false)
            {
                var password = passwordEncrypted;
                if (HostServices.Environment.IsRunningIntegratedInSense == false) {

                    // The password is decrypted outside Sense; inside Sense the stored value is
                    // sent as it is.
                    password = ParamEncryptor.Decrypt(passwordEncrypted);
                }
                var basicAuth = new BasicAuth(username, password);
                var projectsUrl = $"{API_ROOT}/project?expand=description,lead,url";
                var requestUrl = ConnectorHelpers.ConcatenateUrls(baseUrl, projectsUrl);
                
                var skipCount = 0;

                do
                {
                    skipCount++;
                    var result = _httpHelper
                        .MakeRequest(eHTTPMethod.GET, requestUrl, null, basicAuth)
                        .ReadString().Trim();

                    if (result.StartsWith("[") && result.EndsWith("]"))
                    {
                        // The projects endpoint returns a top-level array. Wrapping it under a
                        // Projects key gives the JSON-to-XML converter a named element to produce
                        // repeating nodes from.
                        result = "{Projects: " + result + "}";
                    }

                    var doc = DataHelper.ConvertJsonToXml(result, xmlElement: "//DATA");

                    var nodes = doc.SafeSelectNodes("//Projects/key");
                    // An empty first page adds one troubleshooting entry and stops the loop. An
                    // empty later page just adds nothing.
                    if (nodes.Count == 0 && skipCount == 1)
                    {
                        //Means nothing was returned and this is the first try. Display error suggestion.
                        var missingCredentialsDropDownError = GetMissingCredentialsDropdown();
                        troubleshootList.Add(missingCredentialsDropDownError);
                        break;
                    }
                    foreach (var possibleParameterValue in nodes.Select(a => new PossibleParameterValue(a.InnerText)).ToArray())
                    {
                        troubleshootList.Add(possibleParameterValue);
                    }


                    var startAtToken = doc.SelectSingleNode("//Projects/startAt");
                    var maxResultsToken = doc.SelectSingleNode("//Projects/maxResults");

                    //This loop will complete when the next URL is null.
                    requestUrl = NextPage(projectsUrl, baseUrl, startAtToken, maxResultsToken, false, 0);

                } while (requestUrl != null) ;
            }
            else
            {
                //Means no credentials have been retrieved.
                var missingCredentialsDropDownError = GetMissingCredentialsDropdown();
                troubleshootList.Add(missingCredentialsDropDownError);
            }
            
            return troubleshootList.ToArray();
        }


        /// <summary>
        /// Builds the next page's URL from the current page's startAt, maxResults and total. It
        /// returns null, which ends paging, when either token is missing or not an integer, when no
        /// total was parsed, or when nothing is left. For example, with startAt 0, maxResults 50
        /// and total 120 it gives startAt=50, then startAt=100, then null because 150 ≥ 120. The
        /// startAt is appended to the original partial URL each time, so it never piles up.
        /// </summary>
        public string NextPage(string partialUrl, string baseUrl, XmlNode startAtToken, XmlNode maxResultsToken,
            bool parsedTotalRows, int totalRows)
        {
            if (string.IsNullOrEmpty(startAtToken?.InnerText))
            {
                return null;
            }
            if (string.IsNullOrEmpty(maxResultsToken?.InnerText))
            {
                return null;
            }
            //Try parse.
            if (int.TryParse(startAtToken.InnerText, out int startAt) && int.TryParse(maxResultsToken.InnerText, out int maxResults))
            {
                if (parsedTotalRows)
                {
                    if (totalRows > startAt + maxResults)
                    {
                        var newStartAt = startAt + maxResults;
                        // Chooses & or ? depending on whether the partial URL already has a query
                        // string.
                        var parameterDelimiter = partialUrl.Contains("?") ? "&" : "?";
                        //Need to build a new URL
                        return ConnectorHelpers.ConcatenateUrls(baseUrl,
                            partialUrl + $"{parameterDelimiter}startAt={newStartAt}");
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            } else {
                return null;
            }
        }

        //Removes empty custom fields, all non-custom fields and the self/expand nodes of each issue.
        private void leaveOnlyPopulatedCustomFieldNodesAndKeyNodes(XmlDocument doc)
        {
            var customFieldNodes = doc.SafeSelectNodes("DATA/issues/fields/*").OfType<XmlElement>(); //Get all the fields.
            // Despite its name, this set holds the custom-field elements with empty inner XML,
            // which are the ones to remove.
            var populatedCustomFields = customFieldNodes.Where(n => n.Name.StartsWith("customfield_")).Where(cn => string.IsNullOrEmpty(cn.InnerXml)); //Get all the custom fields that are empty.
            var nonCustomFields = customFieldNodes.Where(n => n.Name.StartsWith("customfield_") == false);
            var selfNode = doc.SafeSelectNodes("DATA/issues/self").OfType<XmlElement>();
            var expandNode = doc.SafeSelectNodes("DATA/issues/expand").OfType<XmlElement>();

            // Materialised with ToList before any removal, so deleting nodes does not disturb the
            // lazy XPath and LINQ enumerations above.
            var nodesToRemove = populatedCustomFields.Union(nonCustomFields).Union(selfNode).Union(expandNode).ToList();
            nodesToRemove.ForEach(ntr =>
            {
                ntr.ParentNode.RemoveChild(ntr);
            });
        }

        /// <summary>
        /// Joins the string forms of the valid operations with " and ". For example, project plus
        /// created-after gives "&lt;project&gt; and &lt;created&gt;", with invalid operations
        /// skipped and no leading separator.
        /// </summary>
        private string BuildJql(params JqlOperation[] operations)
        {
            var buffer = new StringBuilder();
            foreach (var operation in operations)
            {
                if (!operation.IsValid) continue;

                if (buffer.Length > 0)
                {
                    buffer.Append(" and ");
                }

                buffer.Append(operation);
            }

            return buffer.ToString();
        }

        private enum eTableMode
        {
            Flatten,
            SelsOnly,
            Raw
            //For creating 3 different modes of table
        }

        /// <summary>
        /// Per-request snapshot of parameter values, filled in onRequestTable. WriteLoopedTable may
        /// also lower maxResults on it for Sense limits.
        /// </summary>
        private class Inputs
        {
            internal string baseUrl;
            internal string username;
            internal string password;
            internal string projectIdOrKey;
            internal string issueIdOrKey;
            internal string customRequestUrl;
            internal string jqlQuery;
            internal List<string> customFieldIds;
            internal bool baseColumnsOnFirstPageOfResults;
            internal DateTime? createdBefore;
            internal DateTime? createdAfter;
            internal DateTime? updatedBefore;
            internal DateTime? updatedAfter;
            internal int? maxResults;
            internal int? maxPages;
        }

        /// <summary>
        /// Pages through an endpoint until NextPage returns null, maxResults rows are taken,
        /// maxPages is reached or the user cancels. When baseColumnsOnFirstPageOfResults is true,
        /// each page is written and cleared as it arrives; otherwise the nodes build up and are
        /// written once at the end. It throws when no rows were collected at all.
        /// </summary>
        private void WriteLoopedTable(string partialUrl, RequestPackage r, Inputs inputs,
            IEnumerable<Selector> selectors, string nodeSelector, eTableMode tableMode,
            Action<XmlDocument> xmlPreProcessor = null, string xmlElement = "DATA")
        {
            var url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl, partialUrl);
            var progressCounter = 0;
            var nodesToProcess = new List<XmlNode>();
            var pageCount = 0;

            if (r.Environment == eEnvironment.SenseHub && HostServices.Environment.IsRunningIntegratedInSense == true)
            {
                //Look to reduce the number of records requested from the server.
                inputs.maxResults = Math.Min(CONSTS.SENSE_PREVIEW_ROW_LIMIT, inputs.maxResults ?? CONSTS.SENSE_PREVIEW_ROW_LIMIT);
            }

            // A null maxResults means no row limit. Otherwise the loop stops once the rows counted
            // so far reach it.
            while (url != null && (inputs.maxResults is null || progressCounter < inputs.maxResults))
            {
                pageCount++;

                var response = MakeRequest(url, inputs, TrackingInfo.TableAndPage(r.TableName, pageCount));
                var result = response.ReadString().Trim();

                if (result.StartsWith("[") && result.EndsWith("]"))
                {
                    // A top-level JSON array gets a key named after the table so it can become
                    // repeating XML elements, as in GetProjects.
                    result = "{" + r.TableName + ": " + result + "}";
                }

                var doc = DataHelper.ConvertJsonToXml(result, xmlElement: xmlElement);

                xmlPreProcessor?.Invoke(doc); //Allows modification of the document before we try to process it e.g. (JIRA) selecting certain custom fields.

                // Cancellation is checked after the page has been fetched and preprocessed, but
                // before any of its rows are used.
                if (r.Progress.Cancelled) break;

                var nodes = doc.SafeSelectNodes(nodeSelector);
                // In SelsOnly mode an empty page writes whatever is still buffered and returns
                // early, which skips the "No results returned." exception below. Other modes fall
                // through and hit it.
                if (nodes.Count == 0 && tableMode == eTableMode.SelsOnly)
                {
                    WriteNodes(r, tableMode, nodesToProcess, selectors);
                    return;
                }

                //Figure out if we need to add the remaining rows to get to the max desired.
                var rowCountRemaining = inputs.maxResults != null ? Math.Min(nodes.Count, inputs.maxResults.Value - progressCounter) : nodes.Count;
                if (rowCountRemaining == 0) break;

                for (var pos = 0; pos < rowCountRemaining; pos++)
                {
                    var node = nodes[pos];
                    nodesToProcess.Add(node);
                }

                if (inputs.baseColumnsOnFirstPageOfResults)
                {
                    // In streaming mode the buffer holds only this page, so its count is added to
                    // the total.
                    progressCounter = progressCounter + nodesToProcess.Count;
                    WriteNodes(r, tableMode, nodesToProcess, selectors);
                    nodesToProcess.Clear();
                }
                else
                {
                    // In gather mode the buffer holds every page so far, so its count already is
                    // the total.
                    progressCounter = nodesToProcess.Count;
                }

                if (r.Progress.Cancelled) break;

                //Get total results if available. Only use for figuring out the next page of results. Different strings are used by different API endpoints.
                var totalRows = 0;
                var parsedTotalRows = false;
                
                // Reads the total only when the endpoint provides one. It drives the progress
                // denominator and is also the condition NextPage needs to continue.
                var totalToken = doc.SelectSingleNode($"//{xmlElement}/total");
                if (!string.IsNullOrEmpty(totalToken?.InnerText))
                {
                    parsedTotalRows = int.TryParse(totalToken.InnerText, out totalRows);
                }

                if (parsedTotalRows)
                {
                    var maxPossible = inputs.maxResults != null ? Math.Min(inputs.maxResults.Value, totalRows) : totalRows;
                    r.Progress.Set(maxPossible, progressCounter, $"Downloaded {progressCounter} of {maxPossible} rows");
                }
                else
                {
                    r.Progress.Set(0, progressCounter, $"Downloaded {progressCounter} rows");
                }

                // When maxPages is null this lifted comparison is false, so there is no page
                // limit. Nodes already buffered are still written after the loop.
                if (pageCount >= inputs.maxPages)
                {
                    //Break out of the next page detection loop if the user specified to only fetch x pages
                    //There will probably be more data to write while we build up the table (unless the user has asked for Cancellation) after this block.
                    break;
                }

                var startAtToken = doc.SelectSingleNode($"//{xmlElement}/startAt");
                var maxResultsToken = doc.SelectSingleNode($"//{xmlElement}/maxResults");

                //This loop will complete when the next URL is null.
                url = NextPage(partialUrl, inputs.baseUrl, startAtToken, maxResultsToken, parsedTotalRows, totalRows);

            } //while (next URL exists and has not exceeded max results required by user)

            //No need to continue if no results have come back.
            if (progressCounter == 0)
            {
                // Reached when the first page yields no rows in Flatten or Raw mode, or when the
                // loop never ran.
                throw new APIConnectorException("No results returned.", this);
            }

            //Endpoint processes all the data before returning.
            if (inputs.baseColumnsOnFirstPageOfResults == false)
            {
                r.Progress.Set(nodesToProcess.Count, nodesToProcess.Count, $"Writing {nodesToProcess.Count} rows");
                WriteNodes(r, tableMode, nodesToProcess, selectors);
            }
        }

        /// <summary>
        /// Flatten builds columns from the node structure itself, SelsOnly builds them from the
        /// given selectors, and Raw writes each node's outer XML unchanged.
        /// </summary>
        private void WriteNodes(RequestPackage r, eTableMode mode, IEnumerable<XmlNode> nodesToProcess, IEnumerable<Selector> selectors)
        {
            switch (mode)
            {
                case eTableMode.Flatten:
                    using (var dt = DataHelper.FlattenToDataTable(nodesToProcess))
                    {
                        r.Write(dt);
                    }
                    break;
                case eTableMode.SelsOnly:
                    //Can't have null values for column definitions
                    using (var dt = DataHelper.ConvertToDataTable(nodesToProcess, selectors))
                    {
                        r.Write(dt);
                    }
                    break;
                case eTableMode.Raw:
                    foreach (var node in nodesToProcess)
                    {
                        r.WriteRawXml(node.OuterXml);
                    }
                    break;
                default: throw new QwcException($"Unsupported {nameof(eTableMode)}: {mode}");
            }
        }

        /// <summary>
        /// Always writes a single row. It contains "true" and "NA" when the /myself call returns
        /// JSON with a self property, and otherwise "false" and a reason, so failures show up as
        /// data and are not thrown.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs i)
        {
            using (var dt = new DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");
                if (string.IsNullOrEmpty(i.username))
                {
                    dt.Rows.Add("false", "No username found.");
                }
                else if (string.IsNullOrEmpty(i.password))
                {
                    dt.Rows.Add("false", "No password found.");
                }
                else
                {
                    try
                    {
                        var businessToken = $"{API_ROOT}/myself";
                        if (IsSuccessfulResponse(MakeRequest(ConnectorHelpers.ConcatenateUrls(i.baseUrl, businessToken), i, TrackingInfo.Table(r.TableName)).ReadString().Trim()))
                        {
                            dt.Rows.Add("true", "NA");
                        }
                        else
                        {
                            dt.Rows.Add("false", "Unexpected response - please check you have connectivity and permission to access this JIRA system.");
                        }
                    }
                    catch (Exception ex)
                    {
                        var errorMessage = ex.Message;
                        var extraInfo = GetExtraInfo(ex);
                        if (!string.IsNullOrEmpty(extraInfo))
                        {
                            // The header-derived hint from GetExtraInfo is appended directly after
                            // the exception message, with no separator.
                            errorMessage += extraInfo;
                        }
                        dt.Rows.Add("false", errorMessage);
                    }
                }

                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Non-JSON or null input counts as failure. Otherwise the result depends only on whether
        /// the parsed object has a non-null self member.
        /// </summary>
        private static bool IsSuccessfulResponse(string json)
        {
            if (Json.IsJson(json))
            {
                dynamic docAsObject = Json.FromJson(json);
                return docAsObject?.self != null; //This is a documented property on successful authentication
            }

            return false;
        }

        /// <summary>
        /// Looks only at a WebException held as the inner exception and its
        /// X-Authentication-Denied-Reason header. Any error while reading it is swallowed, giving
        /// an empty string.
        /// </summary>
        private static string GetExtraInfo(Exception excp)
        {
            var extraInfo = string.Empty;

            try
            {
                //If 401 then the login may have failed and required harvesting a token from a response header to offer up to the user.
                if (excp.InnerException is WebException webException)
                {
                    var authDeniedReason = webException.Response?.Headers["X-Authentication-Denied-Reason"];
                    if (!string.IsNullOrEmpty(authDeniedReason))
                    {
                        if (authDeniedReason.Contains("CAPTCHA_CHALLENGE")) 
                        {
                            //e.g. authenticationDeniedReason: CAPTCHA_CHALLENGE, if the user has exceeded login attempts. Extract the login URL and display this back to the user.
                            var split = authDeniedReason.Split(new[] { "login-url=" }, StringSplitOptions.RemoveEmptyEntries);
                            if (split.Length == 2 && !string.IsNullOrEmpty(split[1]))
                            {
                                var loginurl = split[1];
                                extraInfo = "Please login manually at " + loginurl + " and complete the CAPTCHA challenge.";
                            }
                            else
                            {
                                //Otherwise display the challenge message.
                                extraInfo = "Please login manually and complete the CAPTCHA challenge.";
                            }
                        }
                        else
                        {
                            //Some other error.
                            extraInfo = authDeniedReason;
                        }
                    }
                }
            }
            catch (Exception)
            {
                //suppress errors when extracting header info
            }

            return extraInfo;
        }


        /// <summary>
        /// A fresh BasicAuth is passed as request state so OnConfigureRequest adds the header. The
        /// call start time is recorded before the request, and tracking happens only after
        /// MakeRequest returns.
        /// </summary>
        private IHttpHelperBasicResponse MakeRequest(string url, Inputs i, TrackingInfo trackingInfo)
        {
            var basicAuth = new BasicAuth(i.username, i.password);

            var callTime = DateTime.Now;
            var response = _httpHelper.MakeRequest(eHTTPMethod.GET, url, null, basicAuth);
            TrackAPICall(callTime, trackingInfo);

            return response;
        }

        /// <summary>
        /// When connectionProperties is null, the three values come from Settings, defaulting to
        /// empty strings; otherwise they are read from the collection by the same keys.
        /// </summary>
        private (string baseUrl, string uername, string passwordEncrypted) GetCredentials(NameValueCollection connectionProperties = null)
        {
            var baseUrl = connectionProperties == null ? Settings.GetSetting("baseUrl", "").ToString() : connectionProperties["baseUrl"];
            var username = connectionProperties == null ? Settings.GetSetting("username", "").ToString() : connectionProperties["username"];
            var passwordEncrypted = connectionProperties == null ? Settings.GetSetting("passwordEncrypted", "").ToString() : connectionProperties["passwordEncrypted"];

            return (baseUrl, username, passwordEncrypted);
        }

        private class BasicAuth
        {
            readonly string _username;
            readonly string _password;

            public BasicAuth(string username, string password)
            {
                this._username = username;
                this._password = password;
            }

            /// <summary>
            /// Produces an HTTP Basic credential, "Basic " followed by the Base64 of the UTF-8
            /// bytes of "user:password". For example, "a" and "b" give "Basic YTpi".
            /// </summary>
            public string GetAuthHeaderValue()
            {
                var credentials = _username + ":" + _password;
                var encodedCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                return "Basic " + encodedCredentials;
            }
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            var baseUrl = Settings.GetSetting("baseUrl", "YOUR-BASE-URL").ToString();
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl += "/";
            }

            baseUrl += "*";
            return new SimpleRequiredPermissionsList(new[] { baseUrl });
        }

        /// <summary>
        /// Answers only the GetItemsByProperty lazy-load command for the project parameter. It
        /// returns project values mapped to friendly names, and returns null for every other
        /// command.
        /// </summary>
        public object RunCommand(string qwcCommandID, NameValueCollection connectionProperties, string qwcCommandData)
        {
            //A lazy load request.
            if (qwcCommandID == "GetItemsByProperty" && qwcCommandData.EndsWith($"_{pProjectIdOrKey.Key}"))
            {
                PossibleParameterValue[] projects;
                try
                {
                    projects = GetProjects(connectionProperties);
                }
                catch (Exception e)
                {
                    // On the first attempt of the day, it will fail. Logging shows that the initial attempt fails with
                    // a status code and so retrying is a valid option.
                    var webExceptionDetails = WebExceptionDetails.FindAndParseWebException(e);

                    // Only failures that contain a web exception get one retry after 100 ms. A
                    // second failure propagates, and any other exception is rethrown at once.
                    if (webExceptionDetails!=null)
                    {
                        //If this is a web exception, log it and try once more.
                        Logger.Warn(this, e, $"Error on first attempt retrieving JIRA projects. Will try one more time. Response was: {webExceptionDetails.GetAsSummaryString()}");
                        System.Threading.Thread.Sleep(100);
                        projects = GetProjects(connectionProperties);
                    }
                    else { 

                        //If it's not a web exception just bubble
                        throw;
                    }
                }

                var d = new NameValueCollection();
                foreach (var possibleParameterValue in projects)
                {
                    d.Add(possibleParameterValue.Value, possibleParameterValue.FriendlyName);
                }

                return d;
            }

            return null;
        }
        #endregion

        #region Metadata for Search UI

        /// <summary>
        /// Returns null for any column not in the two lists, so other columns get no extra fields.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DATETIME_COLS.Contains(columnName))
            {
                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp(columnName, qualifier, columnName),
                    GetAdditionalFieldsHelper.Date(columnName, qualifier, columnName),
                    GetAdditionalFieldsHelper.Time(columnName, qualifier, columnName),
                };
            }

            if (DATE_COLS.Contains(columnName))
            {
                // The explicit YYYY-MM-DD format matches the plain-date values listed in
                // DATE_COLS.
                return new[]
                {
                    GetAdditionalFieldsHelper.Date(columnName, "YYYY-MM-DD", qualifier, columnName),
                };
            }

            return null;
        }

        /// <summary>
        /// These link and price overrides return fixed values and do not depend on any settings or
        /// request state.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Latest updates", "https://developer.atlassian.com/server/jira/platform/");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("REST API docs", "https://docs.atlassian.com/jira/REST/latest/");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("Atlassian Status", "https://status.developer.atlassian.com/");
        }

        public override string GetRSSFeedForAPI()
        {
            return null;
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return new List<UsefulLink>()
            {
                new UsefulLink("Atlassian Customer Agreement", "https://www.atlassian.com/legal/customer-agreement")
            };
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Paid;
        }

        public override string LefAttributeName => "JIRA";
        #endregion
    }
}
