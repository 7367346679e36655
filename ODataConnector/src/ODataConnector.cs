/*
 * Exposes an OData service as a set of queryable tables: an authentication check, a list of
 * resources, paged resource data, and raw XML views of a service, resource or arbitrary URL.
 * PopulateTableSet declares the parameters and tables, obtains the shared HTTP helper and
 * subscribes onConfigureRequest to it, so it must run before any table is requested.
 * onRequestTable copies the validated parameter values into an Inputs object, and WriteTable
 * builds the URL for the requested table. GetData then fetches the body either over HTTP or from a
 * local file. For HTTP, MakeRequest packs the authentication settings into an immutable State that
 * travels with the request, and onConfigureRequest reads it back to set credentials, headers and
 * the timeout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using CONSTS = APIConnectorInterfaces.CONSTS;
using File = System.IO.File;

namespace ODataConnector
{
    /// <summary>
    /// Authentication settings are never kept in connector fields between requests; each request
    /// carries its own State object built from that request's Inputs.
    /// </summary>
    public class ODataConnector : APIConnectorBase
    {
        /// <summary>
        /// Holds one request's parameter values, copied once and then passed unchanged through
        /// WriteTable, GetData and MakeRequest.
        /// </summary>
        private class Inputs
        {
            internal string oDataServiceRoot;
            internal string oDataResourcePath;
            internal string oDataQueryOptions;
            internal string acceptContentType;
            internal string authType;
            internal string domain;
            internal string username;
            internal string password;
            internal string authHeader;
            internal string rawUrl;
            /// <summary>
            /// Null means no cap, so WriteLoopedTable keeps following next links until the service
            /// stops returning one.
            /// </summary>
            internal int? maxResults;
        }

        /// <summary>
        /// Passed as the opaque request state to the HTTP helper and recognised again in
        /// onConfigureRequest. Every field is read-only, so a request's authentication cannot
        /// change after the State is created.
        /// </summary>
        private class State
        {
            private readonly string _uriAuthority;
            private readonly string _authType;
            private readonly string _domain;
            private readonly string _username;
            private readonly string _password;
            private readonly string _authHeader;
            private readonly string _acceptContentType;

            public string UriAuthority { get { return _uriAuthority; } }
            public string AuthType { get { return _authType; } }
            public string Domain { get { return _domain; } }
            public string Username { get { return _username; } }
            public string Password { get { return _password; } }
            public string AuthHeader { get { return _authHeader; } }
            public string AcceptContentType { get { return _acceptContentType; } }

            public State(string uriAuthority, string authType, string domain, string username, string password,
                string authHeader, string acceptContentType)
            {
                _uriAuthority = uriAuthority;
                _authType = authType;
                _domain = domain;
                _username = username;
                _password = password;
                _authHeader = authHeader;
                _acceptContentType = acceptContentType;
            }
        }

        /// <summary>
        /// These values must match the case labels in onConfigureRequest; any other authType
        /// reaches the default branch and throws NotImplementedException.
        /// </summary>
        private const string AuthTypeNone = "None";
        private const string AuthTypeBasic = "Basic";
        private const string AuthTypeNTLM = "NTLM";
        private const string AuthTypeAuthHeader = "AuthHeader";

        private ParameterSimple pODataEndpoint;
        private ParameterSimple pODataCollection;
        private ParameterSimple pODataQueryOptions;
        private ParameterSimple pAcceptContentType;
        private ParameterSimple pAuthType;
        private ParameterSimple pDomain;
        private ParameterSimple pUserName;
        private ParameterSimple pPassword;
        private ParameterSimple pAuthHeader;
        private ParameterSimple pMaxResults;
        private ParameterSimple pRawUrl;
        private IHttpHelper _httpHelper;

        /// <summary>
        /// Offered when not running integrated; this is the only list that includes NTLM.
        /// </summary>
        private static readonly string[] StandaloneAuthTypes = new[]
        {
            AuthTypeNone,
            AuthTypeBasic,
            AuthTypeNTLM,
            AuthTypeAuthHeader
        };

        /// <summary>
        /// Integrated mode leaves out NTLM, and onConfigureRequest also refuses NTLM at request
        /// time in that mode.
        /// </summary>
        private static readonly string[] IntegratedAuthTypes = new[]
        {
            AuthTypeNone,
            AuthTypeBasic,
            AuthTypeAuthHeader
        };

        public override string Name
        {
            get
            {
                return "Garvovex OData Connector";
            }
        }
        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:Odata_connector"); }
        }

        public override string LefAttributeName
        {
            get { return "ODATA"; }
        }


        /// <summary>
        /// Called to build the table set. It also stores _httpHelper and attaches the request hook,
        /// both of which MakeRequest depends on, so no table can be fetched before this has run.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            _httpHelper = HostServices.GetHttpHelper();
            // Every request made through this helper now passes through onConfigureRequest, which
            // acts only when the request state is a State.
            _httpHelper.ConfigureRequest += onConfigureRequest;

            // The flags passed to the two validation rules are the same conditions GetData
            // enforces at request time through IntegratedSanityChecks and StandaloneSanityChecks:
            // HTTPS only when integrated, and no localhost when integrated or when local host
            // access is disallowed.
            pODataEndpoint = new ParameterSimple("oDataServiceRoot")
            {
                Label = "OData Service Root",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                Notes =
                    "The OData Service Root URI.",
                IsConnectionParam = true,
            }.AddValidationRule(new HttpsOnlyValidationRule(HostServices.Environment.IsRunningIntegratedInSense))
            .AddValidationRule(new BlockHttpLocalhostUrlValidationRule(HostServices.Environment.IsRunningIntegratedInSense || !HostServices.Environment.AllowLocalHostAccess));

            pODataCollection = new ParameterSimple("oDataResourcePath")
            {
                Label = "OData Resource Path",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                Notes =
                    "The OData Resource Path. Use one of the values returned by ListResources."
            };

            // WriteTable appends this value to the URL through
            // ConnectorHelpers.BuildParameterString for every table except CanAuthenticate and
            // RawAsXml.
            pODataQueryOptions = new ParameterSimple("oDataQueryOptions")
            {
                Label = "OData Query Options",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                Notes = @"The OData Query Options e.g. $orderby=Name asc. " +
                        @"If you use multiple options, each name/value pair must be separated by " +
                        ConnectorHelpers.ParameterDelimiter + ". " +
                        "Values will be automatically URL encoded. " +
                        "Note that not all query options are supported by all services."
            };

            // onConfigureRequest sets the Accept header only when this value is non-empty. Its
            // default comes from ODataHelper.AcceptContentTypeNotSpecified, and the possible
            // values are only suggestions because the combo is editable.
            pAcceptContentType = new ParameterSimple("acceptContentType")
            {
                Label = "Accept",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                DefaultValue = ODataHelper.AcceptContentTypeNotSpecified,
                AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.Default,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.EditableCombo,
                Notes = @"The HTTP Accept Header. This specifies content types that are acceptable for the response. "
                        + @"Some endpoints do not return XML by default, "
                        + @"in which case you will need to specify a value here. 406 or 415 status codes may indicate a mismatch. "
                        + @"Note you may be able to use the $format query option instead if supported."
            };
            pAcceptContentType.SetPossibleValues(ODataHelper.AcceptContentTypes);

            // Starts at None, so requests go out without credentials unless a user picks another
            // type; the selectable values depend on whether the connector runs integrated.
            pAuthType = new ParameterSimple("authType")
            {
                Label = "Authentication Type",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                DefaultValue = AuthTypeNone,
                InitialUIValue = AuthTypeNone,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Combo,
                Notes = "Select the authentication type. The default value is 'None'.",
                IsConnectionParam = true,
            };
            pAuthType.SetPossibleValues(
                HostServices.Environment.IsRunningIntegratedInSense
                    ? IntegratedAuthTypes
                    : StandaloneAuthTypes);

            pDomain = new ParameterSimple("domain")
            {
                Label = "Domain",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                Notes = "Your domain name, used for NTLM authentication.",
                IsConnectionParam = true,
            };

            pUserName = new ParameterSimple("username")
            {
                Label = "Username",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                Notes =
                    "Your user name (if required - depends on selected authentication type).",
                IsConnectionParam = true,
            };

            // The key differs from the label. The value reaches Inputs.password and from there the
            // NetworkCredential built in onConfigureRequest for Basic and NTLM.
            pPassword = new ParameterSimple("passwordEncrypted")
            {
                Label = "Password",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.Password,
                Encrypted = true,
                Notes =
                    "Your password (if required - depends on selected authentication type).",
                IsConnectionParam = true,
            };

            pAuthHeader = new ParameterSimple("authHeader")
            {
                Label = "Auth header",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                Notes =
                    "Authorisation header e.g. 'Bearer YOUR_ACCESS_TOKEN_HERE' " +
                                "(if required - depends on selected authentication type).",
                IsConnectionParam = true,
            };

            // Read with CurrentValueAsInt into a nullable int, and used only by WriteLoopedTable
            // to stop paging.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max results",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.Integer,
                Minimum = 1,
                Notes = $"Value should be greater than {1}."
            };

            // Only the localhost rule is attached here, unlike the service root. When integrated,
            // GetData still rejects non-HTTPS and localhost URLs through IntegratedSanityChecks.
            pRawUrl = new ParameterSimple("rawUrl")
            {
                Label = "Raw data url",
                ParameterMode = eInputParameterMode.OptionalDefaultEmpty,
                Type = eInputParameterType.String,
                Notes = "Any valid url."
            }
                .AddValidationRule(new BlockHttpLocalhostUrlValidationRule(!HostServices.Environment.AllowLocalHostAccess));

            // Holds the authentication parameter sets for whichever mode is active; the integrated
            // variant drops Domain because Domain only matters for NTLM.
            ParameterSet[] standAloneParameterSets = HostServices.Environment.IsRunningIntegratedInSense
                ? new[]
                {
                    ParameterSetCreator.Optional(pAuthType),
                    ParameterSetCreator.Optional(pUserName),
                    ParameterSetCreator.Optional(pPassword),
                    ParameterSetCreator.Optional(pAuthHeader)
                }
                : new[]
                {
                    ParameterSetCreator.Optional(pAuthType),
                    ParameterSetCreator.Optional(pDomain),
                    ParameterSetCreator.Optional(pUserName),
                    ParameterSetCreator.Optional(pPassword),
                    ParameterSetCreator.Optional(pAuthHeader)
                };

            // The column names given to SetIsConnectionCheckTable are the ones WriteAuthCheckTable
            // writes: "authenticated" set to "true" on success, and "error_message" carrying the
            // exception text on failure.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pODataEndpoint)
                .AsOptional(pAcceptContentType)
                .AddParameterSets(standAloneParameterSets)
                .SetNotes(
                    CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // Parsed into Title and Resource rows by WriteResourcesTable; the Resource values are
            // meant to be fed back as the resource path parameter.
            ts.AddTableDefinition("ListResources")
                .AsRequired(pODataEndpoint)
                .AsOptional(pODataQueryOptions, pAcceptContentType)
                .AddParameterSets(standAloneParameterSets)
                .SetNotes("This is used to get available resources/tables.");

            ts.AddTableDefinition("ListResourcesAsXml")
                .AsRequired(pODataEndpoint)
                .AsOptional(pODataQueryOptions, pAcceptContentType)
                .AddParameterSets(standAloneParameterSets)
                .SetIsRaw(TableDefinition.eRawDataType.XML)
                .SetNotes("This is used to get the raw XML response for the available resources/tables."
                          + "<br /><br />NOTE: If a JSON response is detected this table will attempt to convert this first to XML. "
                          + @"You may be able to request XML from the endpoint using accept header or $format query option.");

            // The only table that pages through results and honours maxResults.
            ts.AddTableDefinition("GetData")
                .AsRequired(pODataEndpoint, pODataCollection)
                .AsOptional(pODataQueryOptions, pAcceptContentType)
                .AddParameterSets(standAloneParameterSets)
                .AsOptional(pMaxResults)
                .SetNotes("This is used to get resource/table data." +
                            "<br /><br />NOTE: that column names ending in _Feed or _Entry can be used as new inputs for Resource parameters.");

            // Makes a single request, so only the first page is returned, converted from JSON when
            // needed.
            ts.AddTableDefinition("GetDataAsXml")
                .AsRequired(pODataEndpoint, pODataCollection)
                .AsOptional(pODataQueryOptions, pAcceptContentType)
                .AddParameterSets(standAloneParameterSets)
                .SetIsRaw(TableDefinition.eRawDataType.XML)
                .SetNotes("This is used to get the raw XML response for the resource/table. " +
                            "<br /><br />NOTE: This only returns the first page of data (if there are multiple pages)." +
                              "<br /><br />NOTE: If a JSON response is detected this table will attempt to convert this first to XML. "
                              + @"You may be able to request XML from the endpoint using accept header or $format query option.");

            // Uses rawUrl alone with no query options, so any document the service exposes can be
            // fetched as-is.
            ts.AddTableDefinition("RawAsXml")
                .AsRequired(pRawUrl)
                .AsOptional(pAcceptContentType)
                .AddParameterSets(standAloneParameterSets)
                .SetIsRaw(TableDefinition.eRawDataType.XML)
                .SetNotes(
                    "Returns raw data. For example can be used to view complete service or metadata documents." +
                    "<br /><br />NOTE: If a JSON response is detected this table will attempt to convert this first to XML. ");

            // Applies only when not integrated: every table, including linked ones, is marked
            // exempt from authentication at hub level.
            if (!HostServices.Environment.IsRunningIntegratedInSense)
            {
                foreach (
                    var tableDefinition in
                        ts.TablesAndLinkedTables)
                {
                    tableDefinition.AddSpecialTableRequirements(
                        eSpecialTableRequirement.AuthExemptAtHubLevel);
                }
            }
        }

        /// <summary>
        /// Runs before each request made through _httpHelper. It applies the timeout to all
        /// requests, and applies authentication and the Accept header only to requests whose state
        /// is a State.
        /// </summary>
        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            // 3,600,000 ms is one hour, which allows long running feed downloads.
            e.WebRequest.Timeout = 3600000;
            if (e.State is State)
            {
                var state = e.State as State;
                switch (state.AuthType)
                {
                    // Credentials are supplied through a CredentialCache keyed by the service
                    // authority and the Basic scheme, so they are offered only for URIs under that
                    // prefix and only for Basic challenges.
                    case AuthTypeBasic:
                        {
                            // Microsoft changed the style in .NET 4, but not deliberately breaking
                            // chance required:
                            //
                            // "In earlier releases, the DefaultCredentials property automatically included 
                            // the calling client's credentials in the request it made to an Internet resource,
                            // even if the client used either basic authentication or digest authentication.
                            // Starting with the .NET Framework 4."
                            //
                            // http://msdn.microsoft.com/en-us/library/system.net.credentialcache.credentials.aspx, 
                            // http://blogs.msdn.com/b/shawnfa/archive/2010/01/11/breaking-change-for-wininet-http-applications-in-net-framework-4.aspx
                            CredentialCache networkCredentials = new CredentialCache();
                            networkCredentials.Add(new Uri(state.UriAuthority),
                                AuthTypeBasic,
                                new NetworkCredential(state.Username, state.Password));

                            Uri target = new Uri(state.UriAuthority);
                            if (target.OriginalString.ToLowerInvariant().StartsWith("http://"))
                            {
                                networkCredentials.Add(new Uri("https://" + target.Authority),
                                    AuthTypeBasic, new NetworkCredential(state.Username, state.Password));
                            }
                            e.WebRequest.Credentials = networkCredentials;
                        }
                        break;
                    case AuthTypeNTLM:
                        // NTLM is not offered in integrated mode, but a stored connection could
                        // still carry it, so it is refused here too.
                        if (HostServices.Environment.IsRunningIntegratedInSense)
                        {
                            // Sense is designed specifically to target services on the web/internet, 
                            // therefore not permitting upstream NTLM endpoints (within the corporate LAN).
                            throw new InvalidOperationException("NTLM is not supported.");
                        }

                        e.WebRequest.PreAuthenticate = true;
                        e.WebRequest.AuthenticationLevel = AuthenticationLevel.MutualAuthRequested;

                        // Explicit credentials are used only when both username and password are
                        // set, with Domain added if present. Otherwise the process's default
                        // network credentials are used, so a username without a password silently
                        // falls back to the current identity.
                        if (!string.IsNullOrEmpty(state.Username) && !string.IsNullOrEmpty(state.Password))
                        {
                            if (!string.IsNullOrEmpty(state.Domain))
                            {
                                e.WebRequest.Credentials = new NetworkCredential(state.Username, state.Password,
                                    state.Domain);
                            }
                            else
                            {
                                e.WebRequest.Credentials = new NetworkCredential(state.Username, state.Password);
                            }
                        }
                        else
                        {
                            e.WebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        break;
                    case AuthTypeAuthHeader:
                        // The header value is sent verbatim, for example "Bearer abc". An empty
                        // value means the request goes out with no Authorization header.
                        if (!String.IsNullOrEmpty(state.AuthHeader))
                        {
                            e.WebRequest.Headers.Add("Authorization", state.AuthHeader);
                        }
                        break;
                    case AuthTypeNone:
                        break;
                    default:
                        // An authType outside the four constants aborts the request before it is
                        // sent.
                        throw new NotImplementedException();
                }

                // Applied after the switch, so it holds for every authentication type, including
                // None.
                if (!string.IsNullOrEmpty(state.AcceptContentType))
                {
                    e.WebRequest.Accept = state.AcceptContentType;
                }
            }
        }

        /// <summary>
        /// The lambda runs as part of the thread-safe validation. Copying the shared parameter
        /// objects' CurrentValue into a fresh Inputs there gives WriteTable values that belong to
        /// this request only.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            Inputs inputs = new Inputs();
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r,
                () =>
                {
                    inputs.oDataServiceRoot = pODataEndpoint.CurrentValue;
                    inputs.oDataResourcePath = pODataCollection.CurrentValue;
                    inputs.oDataQueryOptions = pODataQueryOptions.CurrentValue;
                    inputs.acceptContentType = pAcceptContentType.CurrentValue;
                    inputs.authType = pAuthType.CurrentValue;
                    inputs.domain = pDomain.CurrentValue;
                    inputs.username = pUserName.CurrentValue;
                    inputs.password = pPassword.CurrentValue;
                    inputs.authHeader = pAuthHeader.CurrentValue;
                    inputs.maxResults = pMaxResults.CurrentValueAsInt();
                    inputs.rawUrl = pRawUrl.CurrentValue;
                });

            WriteTable(r, r.TableName, inputs);
        }

        /// <summary>
        /// Trims the body, then converts it only when it starts with '{' or '['. Bodies that are
        /// not JSON come back trimmed but otherwise unchanged.
        /// </summary>
        private string ConvertJsonToXmlIfNecessary(string jsonOrXml)
        {
            var result = jsonOrXml.Trim();
            if (IsJson(result))
            {
                Logger.Trace(this, "Needed to convert JSON response to XML.");
                result = DataHelper.ConvertJsonToXml(result).OuterXml;
            }
            return result;
        }

        /// <summary>
        /// Detection looks only at the first character, so callers must trim first for leading
        /// whitespace not to hide JSON; empty or null input counts as not JSON.
        /// </summary>
        private bool IsJson(string jsonOrXml)
        {
            return !string.IsNullOrEmpty(jsonOrXml) && (jsonOrXml.StartsWith("{") || jsonOrXml.StartsWith("["));
        }

        /// <summary>
        /// Chooses the URL and output path for each table name; anything other than the six
        /// declared tables throws APIConnectorUnsupportedTableException.
        /// </summary>
        private void WriteTable(RequestPackage r, string tbl, Inputs inputs)
        {
            switch (tbl)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, inputs);
                    break;
                case "ListResources":
                    // The cleaned service root followed by the encoded query options, which are
                    // the form of URL expected to return the OData service document.
                    string url = ConnectorHelpers.CleanupUrl(inputs.oDataServiceRoot) +
                                 ConnectorHelpers.BuildParameterString(inputs.oDataQueryOptions);
                    WriteResourcesTable(r, inputs, url);
                    break;
                case "ListResourcesAsXml":
                    string url2 = ConnectorHelpers.CleanupUrl(inputs.oDataServiceRoot) +
                                  ConnectorHelpers.BuildParameterString(inputs.oDataQueryOptions);
                    string xml = GetData(url2, inputs, null, "ListResourcesAsXml");
                    xml = ConvertJsonToXmlIfNecessary(xml);
                    r.WriteRawXml(xml);
                    break;
                case "GetData":
                    string url3 = ConnectorHelpers.ConcatenateUrls(inputs.oDataServiceRoot, inputs.oDataResourcePath) +
                                  ConnectorHelpers.BuildParameterString(inputs.oDataQueryOptions);
                    WriteLoopedTable(url3, r, inputs);
                    break;
                case "GetDataAsXml":
                    string url4 = ConnectorHelpers.ConcatenateUrls(inputs.oDataServiceRoot, inputs.oDataResourcePath) +
                                  ConnectorHelpers.BuildParameterString(inputs.oDataQueryOptions);
                    string xml2 = GetData(url4, inputs, null, "GetDataAsXml");
                    xml2 = ConvertJsonToXmlIfNecessary(xml2);
                    r.WriteRawXml(xml2);
                    break;
                case "RawAsXml":
                    // Neither query options nor a resource path are added; the raw URL is only
                    // cleaned.
                    string url5 = ConnectorHelpers.CleanupUrl(inputs.rawUrl);
                    string xml3 = GetData(url5, inputs, null, "RawAsXml");
                    xml3 = ConvertJsonToXmlIfNecessary(xml3);
                    r.WriteRawXml(xml3);
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, tbl);

            }
        }

        /// <summary>
        /// Any exception from the fetch, including validation errors, is caught and written as a
        /// "false" row with its message, so this table reports failure instead of throwing. Only
        /// the root URL is requested, and the response body is discarded.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs inputs)
        {
            using (var t = new DataTable())
            {
                t.Columns.Add("authenticated");
                t.Columns.Add("error_message");
                try
                {
                    string url = ConnectorHelpers.CleanupUrl(inputs.oDataServiceRoot);
                    GetData(url, inputs, null, "CanAuthenticate");
                    t.Rows.Add("true", "NA");
                }
                catch (Exception e)
                {
                    t.Rows.Add("false", e.Message);
                }
                r.WriteSingle(t);
            }
        }

        /// <summary>
        /// Parses the service document and turns each app:collection node into a row holding its
        /// title and its href, the relative resource path.
        /// </summary>
        private void WriteResourcesTable(RequestPackage r, Inputs i, string url)
        {
            string s = GetData(url, i, null, "ListResources");

            // XPath selection needs XML, so JSON bodies are rejected with guidance rather than
            // converted, unlike the raw XML tables.
            ThrowExceptionIfJson(s);

            var x = Xml.CreateSafeXmlDocumentEx(Logger);
            x.SanitiseAndLoad(s, new AdditionalInfo {{"url", url}});
            var n = ODataHelper.GetNameSpaceManager(x.NameTable);
            // The app and x prefixes used here and in the selectors are resolved by the manager
            // from ODataHelper.GetNameSpaceManager.
            var nodes = x.SafeSelectNodes("/app:service/app:workspace/app:collection", n);

            using (var t = DataHelper.ConvertToDataTable(nodes,
                new List<Selector>
                {
                    new SelectorXPath {Name = "Title", XPath = "x:title", Type = eDataType.Varchar},
                    new SelectorXPath {Name = "Resource", XPath = "@href", Type = eDataType.Varchar}
                }, n))
            {
                r.WriteSingle(t);
            }
        }

        /// <summary>
        /// Follows the service's next links page by page, writing each page through
        /// ODataHelper.Write. recordCount accumulates across pages by reference.
        /// </summary>
        private void WriteLoopedTable(string url, RequestPackage r, Inputs inputs)
        {
            var nextUrl = url;
            var recordCount = 0;

            var executedCount = 0;
            // Stops when there is no next URL or when a cap is set and already reached. For
            // example, with maxResults 250 a new page is requested only while recordCount is below
            // 250.
            while (nextUrl != null && (!inputs.maxResults.HasValue || recordCount < inputs.maxResults.Value))
            {
                executedCount++;
                var s = GetData(nextUrl, inputs, null, r.TableName);

                ThrowExceptionIfJson(s);

                var x = Xml.CreateSafeXmlDocumentEx(Logger);
                x.SanitiseAndLoad(s, new AdditionalInfo {{"url", nextUrl}});

                // Checked after download but before writing, so a page fetched during cancellation
                // is never written.
                if (r.Progress.Cancelled)
                {
                    break;
                }

                var nm = ODataHelper.GetNameSpaceManager(x.NameTable);

                var columnsWritten = 0;

                // The callback records the column count of the table Write produces;
                // columnsWritten stays 0 if Write never invokes it for this page.
                var finishedWriting = ODataHelper.Write(r, inputs.maxResults, x, nm, ref recordCount,
                    dt => columnsWritten = dt.Columns.Count);

                // Only an empty first page is an error; an empty later page does not throw and
                // paging continues with its next link.
                if (columnsWritten == 0 && executedCount == 1)
                {
                    throw new APIConnectorException(
                        "No data returned.");
                }

                // Write reports through its return value that it has finished, for example when
                // the cap is met; this ends paging even if a next link exists.
                if (finishedWriting || r.Progress.Cancelled)
                {
                    break;
                }

                // Progress is updated from the current page and the running count before moving on
                // to the next link.
                ODataHelper.UpdateProgress(r.Progress, x, nm, inputs.maxResults, recordCount);

                // A null result ends the loop through the while condition.
                nextUrl = ODataHelper.GetNextUrl(x, nm);
            }
        }

        private void ThrowExceptionIfJson(string data)
        {
            if (IsJson(data))
            {
                // The message names the Accept and Query Options parameters by their labels so the
                // user can find them in the UI.
                throw new APIConnectorException("Expecting XML but got JSON - try using the " +
                                                pAcceptContentType.Label + " parameter or $format=xml / $format=atom " +
                                                pODataQueryOptions.Label + " parameter to request XML");
            }
        }

        /// <summary>
        /// Always issues a GET. When integrated, every URL must pass IntegratedSanityChecks and go
        /// over HTTP. When standalone, http and https URLs pass the localhost check and go over
        /// HTTP, an existing local path is read from disk after a permission check, and anything
        /// else throws.
        /// </summary>
        private string GetData(string url, Inputs inputs, object enclosedEntityStringOrByteArray, string tableName)
        {
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                IntegratedSanityChecks(url);
                return
                    MakeRequest(eHTTPMethod.GET, url, inputs, enclosedEntityStringOrByteArray, tableName)
                        .ReadString();
            }
            // Standalone mode allows plain http, subject only to the localhost policy.
            if (Validation.IsHttpOrHttps(url))
            {
                StandaloneSanityChecks(url);
                return
                    MakeRequest(eHTTPMethod.GET, url, inputs, enclosedEntityStringOrByteArray, tableName)
                        .ReadString();
            }
            
            if (IsFile(url))
            {
                if (HostServices.Environment.IsRunningIntegratedInSense)
                {
                    throw new InvalidOperationException("Loading from files/fileshares is not supported.");
                }
                // The host's path permission check runs before any file read and throws when the
                // path is not allowed.
                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(url);

                return Files.ReadTextFileEvenIfOpen(url);
            }
            // Reached for a value that is neither an http/https URL nor an existing file, such as
            // a mistyped path.
            throw new APIConnectorException("Value for " + pODataEndpoint.Key + " '" + url + "' is invalid.");
            
        }

        private static void IntegratedSanityChecks(string url)
        {
            if (Validation.IsLocalhost(url))
            {
                throw new InvalidOperationException("Localhost url is not valid.");
            }
            if (!Validation.IsHttps(url))
            {
                throw new InvalidOperationException("Non-https url is not valid.");
            }
        }

        /// <summary>
        /// Standalone mode permits localhost only when the environment allows local host access; it
        /// does not require HTTPS.
        /// </summary>
        private void StandaloneSanityChecks(string url)
        {
            if ((!HostServices.Environment.AllowLocalHostAccess) && (Validation.IsLocalhost(url)))
            {
                throw new InvalidOperationException("Localhost url is not valid.");
            }
        }

        /// <summary>
        /// The value is trimmed before the existence check, so a path that does not exist falls
        /// through to the invalid-value exception in GetData.
        /// </summary>
        private static bool IsFile(string url)
        {
            url = url.Trim();
            return File.Exists(url);
        }


        /// <summary>
        /// Builds a fresh State for each call from the URL's authority and the request's Inputs, so
        /// onConfigureRequest sees exactly this request's credentials. new Uri throws
        /// UriFormatException for a URL that is not absolute.
        /// </summary>
        private IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string url, Inputs inputs,
            object enclosedEntityStringOrByteArray, string tableName)
        {
            object state = null;

            state = new State(new Uri(url).GetLeftPart(UriPartial.Authority),
                inputs.authType,
                inputs.domain,
                inputs.username,
                inputs.password,
                inputs.authHeader,
                inputs.acceptContentType);

            // The start time is taken before the call so TrackAPICall can measure it; if
            // MakeRequest throws, the call is not tracked.
            var dt = DateTime.Now;
            IHttpHelperBasicResponse r = _httpHelper.MakeRequest(method, url, enclosedEntityStringOrByteArray, state);
            TrackAPICall(dt, TrackingInfo.Table(tableName));
            return r;
        }

        /// <summary>
        /// Returns a fixed band whatever the inputs or environment.
        /// </summary>
        public override APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand GetPriceBand()
        {
            return APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand.Band4;
        }
    }
}
