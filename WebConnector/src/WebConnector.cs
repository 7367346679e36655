/*
 * Exposes a general web connector whose tables fetch a URL or read a local file. The result comes
 * back as a table built from JSON or XML, raw text or bytes, converted XML, a file written to
 * disk, stored response headers or stored cookies. onRequestTable copies parameter values into a
 * per-request Inputs object and dispatches on the table name; four tables read through
 * getWebOrFileResult, which checks access, consults the cache, calls makeHTTPRequest and applies
 * the regular expression. makeHTTPRequest hooks _http_ConfigureRequest to apply a State object's
 * settings, then persists response cookies and, when a stamp is given, response headers, which the
 * Cookies and ResponseMetaData tables read later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace WebConnector
{
    public class WebConnector : APIConnectorBase
    {
        /// <summary>
        /// Shared store of header tables keyed by table name and request stamp; makeHTTPRequest
        /// writes it and the ResponseMetaData table reads it.
        /// </summary>
        PostReponseTables _postResponseTables;
        /// <summary>
        /// Parameter objects created in PopulateTableSet; onRequestTable reads their CurrentValue
        /// only inside the validation callback.
        /// </summary>
        ParameterSimple _pURL;
        ParameterSimple _pVerb;
        ParameterSimple _pEncryptUrl;
        ParameterSimple _pCacheTimeInHours;
        ParameterSimple _pData;
        ParameterSimple _pOverwriteIfFileExists;
        ParameterSimple _pUserAgent;
        ParameterSimple _pContentType;
        ParameterSimple _pAccept;
        ParameterSimple _pCookie;
        ParameterSimple _pHeaders;
        ParameterSimple _pHeadersDelimeter;
        ParameterSimple _pMinimumTimeBetweenRequests;
        ParameterSimple _pXPATH;
        ParameterSimple _pUserName;
        ParameterSimple _pPwd;
        ParameterSimple _pFileLocation;
        ParameterSimple _pRequestStampParent;
        ParameterSimple _pRequestStampChild;
        ParameterSimple _pRemoveInvalidChars;
        ParameterSimple _pRetryAfterGap;
        ParameterSimple _pTimout;
        ParameterSimple _pFlattenChildHierarchies;
        ParameterSimple _pIncludeAttributes;
        ParameterSimple _pRegEx;
        ParameterSimple _pIsFile;
        /// <summary>
        /// Persists the previous request's cookies under the key "Cookies"; getFromStore loads them
        /// into each new request and the Cookies table lists them.
        /// </summary>
        ISerialisationService _cookieSerialisationService;

        /// <summary>
        /// Applied when JSON is converted for JsonToXmlRaw and for JsonToTable without an XPath;
        /// the XPath branch of JsonToTable converts without it.
        /// </summary>
        private static readonly Func<string, string> TROUBLESOME_JSON_KEY_PATCHER = Json.DEFAULT_JSON_PATCHER;

        public WebConnector()
        {

        }

        /// <summary>
        /// Defines the parameters and tables. The post-response tables and the cookie store are
        /// taken here, once the host services are set, per connector and user, so ResponseMetaData
        /// and Cookies read what the same user's earlier requests left.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            _postResponseTables = ConnectorAndUserScopedInMemoryStore.Get<PostReponseTables>("PostReponseTable_WebConnector", () => new PostReponseTables(nameof(WebConnector)));
            _cookieSerialisationService = HostServices.GetConnectorAndUserScopedSerializationServiceCreator("Cookies");

            _pURL = new ParameterSimple("url") { Label = "URL", Notes = "The URL to request, or with Method FILE the path of a local file (which must be in an allowed path)." };
            _pVerb = new ParameterSimple("verb") { Label = "Method", UiType = eParameterExUIType.DropDown, DefaultValue = "GET", Notes = "FILE reads the URL as a local file path instead of making a request." }
                .SetPossibleValues(Enum.GetNames(typeof(eHTTPMethod)));
            _pEncryptUrl = new ParameterSimple("encryptUrl") { Label = "Encrypt URL", Type = eInputParameterType.Boolean, Notes = "Set to true to encrypt the URL in the request URL, e.g. when it contains an API key." };
            _pCacheTimeInHours = new ParameterSimple("cacheTimeInHours") { Label = "Cache Time (Hours)", Type = eInputParameterType.Integer, DefaultValue = "0", Notes = "If a cached response younger than this is found it is used instead of making the request. 0 ignores the cache." };
            _pData = new ParameterSimple("data") { Label = "Request Body", UiType = eParameterExUIType.MultiLineTextBox, Notes = "Sent only with POST, PUT and PATCH." };
            _pOverwriteIfFileExists = new ParameterSimple("overwriteIfFileExists") { Label = "Overwrite If File Exists", Type = eInputParameterType.Boolean };
            _pUserAgent = new ParameterSimple("userAgent") { Label = "User Agent" };
            _pContentType = new ParameterSimple("contentType") { Label = "Content Type", Notes = "e.g. application/json" };
            _pAccept = new ParameterSimple("accept") { Label = "Accept", Notes = "e.g. application/json" };
            _pCookie = new ParameterSimple("cookies") { Label = "Cookies", Notes = "name=value pairs separated by commas, e.g. a=1,b=2. They are sent as well as those kept from the previous request." };
            _pHeaders = new ParameterSimple("headers") { Label = "Headers", Notes = "e.g. X-Api-Key: 123. Several headers are separated by the Headers Delimiter." };
            _pHeadersDelimeter = new ParameterSimple("headersDelimiter") { Label = "Headers Delimiter", Notes = "The text between two headers in Headers, e.g. |" };
            _pMinimumTimeBetweenRequests = new ParameterSimple("minimumTimeBetweenRequests") { Label = "Minimum Time Between Requests (ms)", Type = eInputParameterType.Integer, DefaultValue = "0", Notes = "Requests to the same URL wait at least this long after the previous one." };
            _pXPATH = new ParameterSimple("xpath") { Label = "XPath", Notes = "Selects the nodes that become the rows, e.g. //item. Leave empty to convert the whole document." };
            _pUserName = new ParameterSimple("userName") { Label = "Username", Notes = "With a password, sent as Basic authentication." };
            _pPwd = new ParameterSimple("passwordEncrypted") { Label = "Password", UiType = eParameterExUIType.EncryptedString, Encrypted = true };
            _pFileLocation = new ParameterSimple("fileLocation") { Label = "File Location", Notes = "The path of the file to write (which must be in an allowed path)." };
            _pRequestStampParent = new ParameterSimple("requestStampParent") { Label = "Request Stamp", Notes = "Keeps the response headers of this request under this stamp for the ResponseMetaData table." };
            _pRequestStampChild = new ParameterSimple("requestStampChild") { Label = "Request Stamp", Notes = "The Request Stamp given to the earlier request whose response headers you want." };
            _pRemoveInvalidChars = new ParameterSimple("removeInvalidChars") { Label = "Remove Invalid Characters", Type = eInputParameterType.Boolean, Notes = "Removes characters that are not allowed in XML." };
            _pRetryAfterGap = new ParameterSimple("retryAfterGap") { Label = "Retry After Gap (ms)", Type = eInputParameterType.Integer, Notes = "If the request fails it is tried once more after this gap." };
            _pTimout = new ParameterSimple("timeout") { Label = "Timeout (ms)", Type = eInputParameterType.Integer };
            _pFlattenChildHierarchies = new ParameterSimple("flattenChildHierarchies") { Label = "Flatten Child Hierarchies", Type = eInputParameterType.Boolean, Notes = "Brings the values of child nodes into the row of the selected node." };
            _pIncludeAttributes = new ParameterSimple("includeAttributes") { Label = "Include Attributes", Type = eInputParameterType.Boolean };
            _pRegEx = new ParameterSimple("regEx") { Label = "Regular Expression", Notes = "Only the first capture group of the first match is used as the response, e.g. var data = (.*);" };
            _pIsFile = new ParameterSimple("isFile") { Label = "Is File", Type = eInputParameterType.Boolean, Notes = "Returns the response as binary data." };

            // Shared parameter groups. Every table that makes a request takes the request group.
            // Only tables that read through getWebOrFileResult also take cache time and regular
            // expression; SaveToDisk omits them because it calls makeHTTPRequest directly.
            var request = new ParameterBase[] { _pVerb, _pEncryptUrl, _pData, _pUserAgent, _pContentType, _pAccept, _pCookie, _pHeaders, _pHeadersDelimeter, _pMinimumTimeBetweenRequests, _pUserName, _pPwd, _pRequestStampParent, _pRetryAfterGap, _pTimout };
            var response = new ParameterBase[] { _pCacheTimeInHours, _pRegEx };

            ts.AddTableDefinition("JsonToTable")
                .AsRequired(_pURL)
                .AsOptional(_pXPATH, _pFlattenChildHierarchies)
                .AsOptional(request).AsOptional(response)
                .SetNotes("Requests the URL and converts the JSON response into a table. Give an XPath to select the rows from the JSON (as XML).");

            ts.AddTableDefinition("RawXmlToTable")
                .AsRequired(_pURL)
                .AsOptional(_pXPATH, _pFlattenChildHierarchies, _pIncludeAttributes)
                .AsOptional(request).AsOptional(response)
                .SetNotes("Requests the URL and converts the XML response into a table. Give an XPath to select the rows; in an XPath, prefixes a: to e: stand for the document's namespaces.");

            ts.AddTableDefinition("JsonToXmlRaw")
                .SetIsRaw(TableDefinition.eRawDataType.Xml)
                .AsRequired(_pURL)
                .AsOptional(_pRemoveInvalidChars)
                .AsOptional(request).AsOptional(response)
                .SetNotes("Requests the URL and returns the JSON response converted into XML.");

            ts.AddTableDefinition("RawResponse")
                .SetIsRaw(TableDefinition.eRawDataType.Text, TableDefinition.eRawDataType.BinaryFile)
                .AsRequired(_pURL)
                .AsOptional(_pIsFile, _pRemoveInvalidChars)
                .AsOptional(request).AsOptional(response)
                .SetNotes("Requests the URL and returns the response as it is.");

            ts.AddTableDefinition("SaveToDisk")
                .AsRequired(_pURL, _pFileLocation)
                .AsOptional(_pOverwriteIfFileExists)
                .AsOptional(request)
                .AddSpecialTableRequirements(eSpecialTableRequirement.WritesDataToDisk)
                .SetNotes("Requests the URL and writes the response to a file.");

            // Takes no URL. It only returns the header table that an earlier request with a
            // matching requestStampParent stored.
            ts.AddTableDefinition("ResponseMetaData")
                .AsRequired(_pRequestStampChild)
                .AddSpecialTableRequirements(eSpecialTableRequirement.RequiresStoredDataFromRelatedTable)
                .SetNotes("The response headers of an earlier request that was given the same Request Stamp.");

            // Takes no parameters; it lists what makeHTTPRequest last saved to the cookie store.
            ts.AddTableDefinition("Cookies")
                .SetNotes("The cookies kept from the previous request.");
        }

        public override string Name
        {
            get { return "Contoso General Web Connector"; }
        }

        /// <summary>
        /// getWebOrFileResult reads and writes Cache whenever a positive cache time is set.
        /// </summary>
        public override bool NeedCache
        {
            get { return true; }
        }

        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:General_web_connector"); }
        }

        /// <summary>
        /// Adjusts the query parameters before they are used. With encryption on, the URL is
        /// replaced by its encrypted form, which onRequestTable decrypts only on the server.
        /// Parameters that do not apply to the method are dropped: for FILE the cookie, body,
        /// content type, throttle, header, accept, auth and binary settings go, and for any method
        /// other than POST, PUT or PATCH the body goes.
        /// </summary>
        protected override void TweakQueryStringParameters(string tableName, NameValueCollection queryParams)
        {
            //encrypt?
            if (queryParams.EXT_CaseInsensitiveMatch(_pEncryptUrl.Key, "true"))
            {
                queryParams[_pURL.Key] = ParamEncryptor.Encrypt(queryParams[_pURL.Key]);
            }

            //remove params from the request which don't apply
            var requestMethod = queryParams[_pVerb.Key];
            if (requestMethod == "FILE")
            {
                queryParams.Remove(_pCookie.Key);
                queryParams.Remove(_pData.Key);
                queryParams.Remove(_pContentType.Key);
                queryParams.Remove(_pMinimumTimeBetweenRequests.Key);
                queryParams.Remove(_pHeaders.Key);
                queryParams.Remove(_pHeadersDelimeter.Key);
                queryParams.Remove(_pAccept.Key);
                queryParams.Remove(_pUserName.Key);
                queryParams.Remove(_pPwd.Key);
                queryParams.Remove(_pIsFile.Key);
            }
            else if (requestMethod != "POST" && requestMethod != "PUT" && requestMethod != "PATCH")
            {
                queryParams.Remove(_pData.Key);
            }
        }

        /// <summary>
        /// Serves one table request. Parameter values are copied into a local Inputs object inside
        /// the thread-safe validation callback, so every later step reads only that object and
        /// never the parameter fields the instance shares.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            Inputs i = new Inputs();

            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
                                                                                 {
                                                                                     i.accept = _pAccept.CurrentValue;
                                                                                     i.cacheTimeInHours = _pCacheTimeInHours.CurrentValueAsInt().Value;
                                                                                     i.contentType = _pContentType.CurrentValue;
                                                                                     i.cookies = _pCookie.CurrentValue;
                                                                                     i.data = _pData.CurrentValue;
                                                                                     i.encryptUrl = _pEncryptUrl.CurrentValueAsBool();
                                                                                     i.headers = _pHeaders.CurrentValue;
                                                                                     i.headersDelimiter = _pHeadersDelimeter.CurrentValue;
                                                                                     i.minimumTimeBetweenRequests = _pMinimumTimeBetweenRequests.CurrentValueAsInt().Value;
                                                                                     i.pwd = _pPwd.CurrentValue;
                                                                                     i.requestStampParent = _pRequestStampParent.CurrentValue;
                                                                                     i.requestStampChild = _pRequestStampChild.CurrentValue;
                                                                                     i.url = _pURL.CurrentValue;
                                                                                     i.userName = _pUserName.CurrentValue;
                                                                                     i.verb = _pVerb.CurrentValue;
                                                                                     i.xpath = _pXPATH.CurrentValue;
                                                                                     i.flattenChildHierarchies = _pFlattenChildHierarchies.CurrentValueAsBool();
                                                                                     i.includeAttributes = _pIncludeAttributes.CurrentValueAsBool();
                                                                                     i.fileLocation = _pFileLocation.CurrentValue;
                                                                                     i.userAgent = _pUserAgent.CurrentValue;
                                                                                     i.overwriteIfFileExists = _pOverwriteIfFileExists.CurrentValueAsBool();
                                                                                     // retryAfterGap and timeout stay nullable, so
                                                                                     // makeHTTPRequest and the configure handler can tell
                                                                                     // an unset value from zero.
                                                                                     i.retryAfterGap = _pRetryAfterGap.CurrentValueAsInt();
                                                                                     i.timeout = _pTimout.CurrentValueAsInt();
                                                                                     i.isFile = _pIsFile.CurrentValueAsBool();
                                                                                     if (_pRegEx != null)
                                                                                         i.regEx = _pRegEx.CurrentValue;
                                                                                     i.removeInvalidChars = _pRemoveInvalidChars.CurrentValueAsBool();
                                                                                 });
            // Decrypt URL if needed
            if (i.encryptUrl && r.Environment == eEnvironment.Server)
            {
                // The URL arrives encrypted when Encrypt URL was set. It is decrypted only on the
                // server; elsewhere it is used as received.
                i.url = ParamEncryptor.Decrypt(i.url);
            }

            //remove post value from verb if it's not required
            if (!string.IsNullOrEmpty(i.verb))
                switch (i.verbAsEnum())
                {
                    // The body is kept only for methods that send one; for GET and the rest it is
                    // blanked, which matches the pruning in TweakQueryStringParameters.
                    case eHTTPMethod.POST:
                    case eHTTPMethod.PUT:
                    case eHTTPMethod.PATCH:
                        break;
                    default:
                        i.data = "";
                        break;

                }

            r.Progress.Set(0, 0, "Making request to " + i.url);

            switch (r.TableName)
            {
                case "ResponseMetaData":
                    // Writes the header table that makeHTTPRequest stored under the same stamp; no
                    // request is made.
                    _postResponseTables.WriteTable(r, i.requestStampChild, "ResponseMetaData");
                    break;

                case "JsonToXmlRaw":
                    {
                        // An empty body is rejected before conversion. The converted document's
                        // XML is optionally stripped of characters invalid in XML before it is
                        // written.
                        var response = getWebOrFileResult(r, i);
                        if (string.IsNullOrEmpty(response.String))
                            throw new APIConnectorException("Empty response returned, unable to parse into XML.", this);
                        var d = DataHelper.ConvertJsonToXml(response.String, TROUBLESOME_JSON_KEY_PATCHER);
                        var x = d.OuterXml;
                        if (i.removeInvalidChars) x = XmlSanitiser.SanitiseForQlik(d.OuterXml);
                        r.WriteRawXml(x);
                        break;
                    }

                case "Cookies":
                    using (var td = DataHelper.CreateEmptyDataTable("Timestamp", "Name", "Domain", "Path", "Value", "Expired", "Expires", "HttpOnly", "Port", "Secure"))
                    {
                        // When nothing is stored, an empty sequence is substituted, so the table
                        // is written with its columns and no rows.
                        foreach (var c in _cookieSerialisationService.GetObject<IEnumerable<Cookie>>("Cookies").SetIfNotFound(Enumerable.Empty<Cookie>()).Value)
                            td.Rows.Add(c.TimeStamp, c.Name, c.Domain, c.Path, c.Value, c.Expired, c.Expires, c.HttpOnly, c.Port, c.Secure);
                        r.WriteSingle(td);
                    }
                    break;

                case "JsonToTable":
                    // getWebOrFileResult has already wrapped a top-level array as {DATA:[...]}, so
                    // the converters receive an object unless a regular expression cut out part of
                    // the text.
                    var jsonResponse = getWebOrFileResult(r, i).String;
                    if (string.IsNullOrWhiteSpace(jsonResponse))
                        throw new APIConnectorException("Empty response returned, unable to parse into table.", this);

                    if (string.IsNullOrWhiteSpace(i.xpath))
                        using (var jtoTable = DataHelper.ConvertJsonToDataTable(jsonResponse, TROUBLESOME_JSON_KEY_PATCHER))
                        {
                            jtoTable.TableName = r.TableName;
                            r.WriteSingle(jtoTable);
                        }
                    else
                    {
                        // Converted without the key patcher; the rows are the nodes the XPath
                        // selects. A null selection is an error. Flattening decides whether each
                        // row also gets the values of child nodes.
                        var jsonToTableXmlDoc = DataHelper.ConvertJsonToXml(jsonResponse);
                     
                        var nodes = jsonToTableXmlDoc.SafeSelectNodes(i.xpath);
                        if (nodes == null)
                            throw new APIConnectorException("No nodes found for xpath " + i.xpath, this);
                        if (i.flattenChildHierarchies)
                            using (var flattedTable = DataHelper.FlattenToDataTable(nodes))
                            {
                                r.WriteSingle(flattedTable);
                            }
                        else
                            using (var flattedTable = DataHelper.AutoConvertToDataTable(nodes))
                            {
                                r.WriteSingle(flattedTable);
                            }

                    }
                    break;

                case "RawResponse":
                    {
                        var d = getWebOrFileResult(r, i);
                        // Bytes is set only when Is File was chosen; otherwise the text is
                        // written, optionally stripped of characters invalid in XML.
                        if (d.Bytes == null)
                        {
                            var x = d.String;
                            if (i.removeInvalidChars) 
                                x = XmlSanitiser.SanitiseForQlik(x);
                            r.WriteRaw(x);
                        }
                        else
                            r.WriteRaw(d.Bytes, "application/octet-stream");
                        break;
                    }

                case "RawXmlToTable":
                    {
                        // Created before the request so the response loads into this document;
                        // parse failures are rethrown as a connector exception carrying the
                        // parser's message.
                        XmlDocumentEx d = Helpers.Xml.CreateSafeXmlDocumentEx();
                        var rawResponse = getWebOrFileResult(r, i).String;
                        if (string.IsNullOrEmpty(rawResponse))
                            throw new APIConnectorException("Empty response returned, unable to parse into table.",
                                this);
                        try
                        {
                            d.SanitiseAndLoad(rawResponse, new AdditionalInfo { { "url", i.url } });
                        }
                        catch (XmlException ex)
                        {
                            throw new APIConnectorException($"Could not parse response. Please ensure XML is returned from this API. ({ex.Message})", this, ex);
                        }
                        if (string.IsNullOrEmpty(i.xpath))
                            using (var rawXmlToTable = DataHelper.ConvertXmlDocToDataTable(d))
                            {
                                rawXmlToTable.TableName = r.TableName;
                                r.WriteSingle(rawXmlToTable);
                            }
                        else
                        {
                            // Prefixed XPaths need the document's namespaces registered under
                            // fixed prefixes. Namespaces in scope at the first element are
                            // assigned "a" to "e" in order. The first entry found is skipped, so
                            // the second namespace becomes "a". Only five can be mapped; any
                            // further ones are not registered.
                            IList<XmlNode> nodes = null;

                            // Do we need to handle complex xml hierarchies with name prefixes?
                            if (i.xpath.Contains(":"))
                            {
                                // Load teh XML and find the namespace anmes
                                var doc = System.Xml.Linq.XDocument.Parse(d.OuterXml);
                                // Any colon in the XPath sends it down this path, including an
                                // axis such as child::item. The same XML is reparsed with LINQ to
                                // XML only to read the namespaces in scope at the first element;
                                // nodes are still selected from d.
                                var nav = doc.CreateNavigator();
                                nav.MoveToFollowing(XPathNodeType.Element);
                                var ns = nav.GetNamespacesInScope(XmlNamespaceScope.All);

                                // Register these prefixes once
                                var i2 = -1;
                                // Worked example: with in-scope values n0, n1, n2 the counter runs
                                // 0, 1, 2, so n0 is skipped, n1 becomes "a" and n2 becomes "b". A
                                // seventh value reaches counter 6, beyond the five prefixes, and
                                // is ignored.
                                var namespaces = new[] { "a", "b", "c", "d", "e" };
                                var nm = new XmlNamespaceManager(d.NameTable);
                                foreach (var n in ns.Values)
                                {
                                    i2++;
                                    if (i2 != 0 && i2 <= namespaces.Length)
                                        nm.AddNamespace(namespaces[i2 - 1], n);
                                }

                                // A prefixed XPath such as //a:item resolves a: through the
                                // manager built above.
                                nodes = d.SafeSelectNodes(i.xpath, nm);
                            }
                            else
                            {
                                // Standard XML processing
                                nodes = d.SafeSelectNodes(i.xpath);
                            }



                            if (i.flattenChildHierarchies)
                                using (var flattedTable = DataHelper.FlattenToDataTable(nodes))
                                {
                                    r.WriteSingle(flattedTable);
                                }
                            else
                                using (var flattedTable = DataHelper.AutoConvertToDataTable(nodes))
                                {
                                    r.WriteSingle(flattedTable);
                                }
                        }
                        break;
                    }

                case "SaveToDisk":
                    // Reports the outcome as one status/action row instead of throwing. Any
                    // exception, including a denied path or a failed request, becomes the status
                    // text, with "An error occurred" as the action.
                    using (var result = DataHelper.CreateEmptyDataTable("status", "action"))
                    {
                        try
                        {
                            HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.fileLocation);
                            // An existing file is left alone unless Overwrite is set, and that
                            // case still reports OK.
                            if (!i.overwriteIfFileExists && File.Exists(i.fileLocation))
                                result.Rows.Add("OK", "File already exists");
                            else
                            {
                                // Get the data
                                var d = makeHTTPRequest(i, r.TableName).ReadBytes(); ;
                                System.IO.File.WriteAllBytes(i.fileLocation, d);
                                result.Rows.Add("OK", "File written successfully");
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Rows.Add(ex.Message, "An error occurred");
                        }
                        // The status table is written whether the write succeeded or not.
                        r.WriteSingle(result);
                    }

                    break;

                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName, null);
            }
        }

        /// <summary>
        /// Builds a new container from the cookies saved by the previous request, or an empty
        /// container when none were saved.
        /// </summary>
        private CookieContainer getFromStore()
        {
            var cookies = _cookieSerialisationService.GetObject<IEnumerable<Cookie>>("Cookies");
            var cc = new CookieContainer();
            if (cookies.WasFound)
                foreach (var c in cookies.Value)
                    cc.Add(c);
            return cc;
        }
        /// <summary>
        /// Handler for the HTTP helper's ConfigureRequest event; makeHTTPRequest passes a State
        /// object as the event state. Stored cookies are installed first. Then come content type,
        /// timeout, accept, Basic authentication when either user name or password is set, the raw
        /// header lines, the user agent and finally the State cookies.
        /// </summary>
        void _http_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            // Replaces whatever container the request had with one rebuilt from the store, and
            // keeps a reference so the State cookies below join the same container.
            var cc = e.WebRequest.CookieContainer = getFromStore();

            if (e.State is State)
            {
                var state2 = e.State as State;
                if (!String.IsNullOrEmpty(state2.contentType))
                    e.WebRequest.ContentType = state2.contentType;
                if (state2.timeout.HasValue)
                    e.WebRequest.Timeout = state2.timeout.Value;
                if (!String.IsNullOrEmpty(state2.accept))
                    e.WebRequest.Accept = state2.accept;
                if (!String.IsNullOrEmpty(state2.userName) || !String.IsNullOrEmpty(state2.pwd))
                    e.SetBasicAuthentication(state2.userName, state2.pwd);
                // Each entry is added as a whole "Name: value" line for WebHeaderCollection to
                // parse. This call sits outside the try below, so a malformed line throws.
                state2.headers.ForEach(x => e.WebRequest.Headers.Add(x));
                // Failures while setting the user agent or removing the product header are
                // swallowed, so the request goes ahead with whatever was set.
                try
                {
                    if (!String.IsNullOrEmpty(state2.userAgent))
                        e.WebRequest.UserAgent = state2.userAgent;
                    else
                    {
                        // Some services (like Azure DevOps) will reject our requests if we don't explicitly send a UserAgent
                        e.WebRequest.UserAgent = "App (gzip)";
                    }

                    // Remove our "app name" header, as it's now returned as the user agent.
                    e.WebRequest.Headers.Remove(CONSTS.ProductNameNoSpaces);
                } catch { }
                
                // Cookies from the parameter join the stored ones already in the container, each
                // given the host of State.url as its domain, so both sets are sent.
                if (state2.cookies.Count > 0)
                {
                    var url = new Uri(state2.url);
                    state2.cookies.ForEach(c =>
                    {
                        c.Domain = url.Host;
                        cc.Add(c);
                    });
                }
            }

        }
        
        /// <summary>
        /// Makes one HTTP request and records its side effects. The localhost rule is checked, a
        /// retry gap is installed only when given, and the call is throttled per URL when a minimum
        /// gap is set. Afterwards the duration is tracked. The cookies the container holds for the
        /// request URL replace the stored ones, or clear them when there are none. The response
        /// headers are stored under requestStampParent when one is given.
        /// </summary>
        IHttpHelperBasicResponse makeHTTPRequest(Inputs i, string tableName)
        {
            prohibitLocalhostIfNeeded(i.url);
            var hh = HostServices.GetHttpHelper();

            // Only set when set in UI
            if (i.retryAfterGap.HasValue)
            {
                // A single-element array, so there is one retry after that many milliseconds.
                hh.SetWaitRetryStrategy(new[] { i.retryAfterGap.Value });
            }

            hh.ConfigureRequest += _http_ConfigureRequest;
            if (i.minimumTimeBetweenRequests > 0)
                GetCallThrottler(i).Wait();
            // Timing covers only MakeRequest, after any throttling wait, and is recorded with the
            // table name and verb.
            var start = DateTime.Now;
            var r = hh.MakeRequest(
                i.verbAsEnum(),
                i.url,
                i.data,
                new State() { accept = i.accept, userAgent = i.userAgent, userName = i.userName, pwd = i.pwd, contentType = i.contentType, url = i.url, timeout = i.timeout }
                              .SetHeaders(i.headers, i.headersDelimiter)
                              .SetCookies(i.cookies)
                );
            TrackAPICall(start, TrackingInfo.Table(tableName, ExtraInfo.Create(i.verbAsEnum().ToString())));

            //serialise cookies
            if (r.CookieContainer == null)
                _cookieSerialisationService.RemoveObject<IEnumerable<Cookie>>("Cookies");
            else
            {
                // Only cookies that apply to the request URL are kept. A response that leaves none
                // removes the stored set, so the next request starts without stored cookies.
                var cc = r.CookieContainer.GetCookies(new Uri(i.url));
                if (cc.Count > 0)
                    _cookieSerialisationService.SaveObject("Cookies", cc.Cast<Cookie>());
                else
                    _cookieSerialisationService.RemoveObject<IEnumerable<Cookie>>("Cookies");
            }

            // post stuff
            if (!string.IsNullOrEmpty(i.requestStampParent))
            {
                using (var d = DataHelper.CreateEmptyDataTable("HeaderName", "HeaderValue"))
                {
                    foreach (var h in r.ResponseHeaders)
                        d.Rows.Add(h.Key, h.Value);
                    // Stored under the table name and stamp that the ResponseMetaData table later
                    // passes to WriteTable.
                    _postResponseTables.Set("ResponseMetaData", i.requestStampParent, d);
                }
            }
            return r;
        }

        /// <summary>
        /// Keys the throttler on a hash of the full URL, query string included, so the minimum gap
        /// applies only between requests to that same URL.
        /// </summary>
        private ICallThrottler GetCallThrottler(Inputs i)
        {
            string token = "throttler-" + Util.Sha1HashNotSecure(i.url);
            return GetCallThrottler(token, i.minimumTimeBetweenRequests);
        }

        /// <summary>
        /// Builds the cache key from URL, verb, the binary flag, body, cookies, user name and
        /// accept, concatenated and hashed with a "V2_" prefix. Headers, content type, password,
        /// timeout and the regular expression are not part of it. The regular expression is applied
        /// after the cache lookup, so one entry serves any expression.
        /// </summary>
        private string getCacheKey(Inputs i)
        {
            var s = i.url + i.verb;
            if (i.isFile) s += "File";
            if (!string.IsNullOrEmpty(i.data))
                s += i.data;
            if (!string.IsNullOrEmpty(i.cookies))
                s += i.cookies;
            if (!string.IsNullOrEmpty(i.userName))
                s += i.userName;
            if (!string.IsNullOrEmpty(i.accept))
                s += i.accept;

            return "V2_" + Util.Sha1HashNotSecure(s);

        }

        /// <summary>
        /// Localhost URLs are refused when the host environment disallows localhost access or runs
        /// integrated; otherwise every URL passes this check.
        /// </summary>
        void prohibitLocalhostIfNeeded(string url)
        {

            if (!HostServices.Environment.AllowLocalHostAccess ||
                HostServices.Environment.IsRunningIntegratedInSense
                )
            {
                if (Web.IsUriLocalHost(url))
                    throw new APIConnectorInvalidParameterException(
                        "Access to localhost is denied", _pURL.Key, this);
            }
        }

        /// <summary>
        /// Returns the response as text or bytes, reading a local file for the FILE method and
        /// making a request otherwise; for FILE a path permission check replaces the localhost
        /// check. With a positive cache time, an entry older than that time is deleted and a
        /// remaining one is used instead of fetching; fresh results are saved under getCacheKey.
        /// Binary results are cached as Base64. Text is trimmed and a top-level array is wrapped
        /// before caching, and the regular expression runs afterwards, whether the text came from
        /// the cache or not.
        /// </summary>
        StringOrByteArray getWebOrFileResult(RequestPackage r2, Inputs i)
        {

            var isFile = i.isFile;
            string cachedData = null;
            string key = "";
            if (MyExtensions.EXT_AreSameLetters(i.verb, "FILE", true))
                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.url);
            else
                prohibitLocalhostIfNeeded(i.url);

            // Check cache first
            if (i.cacheTimeInHours > 0)
            {
                var cacheHours = 0d;
                if (Parsing.TryParseStandardDouble(i.cacheTimeInHours.ToString(), out cacheHours))
                {
                    // The whole-hour count becomes minutes, so 3 hours gives a span of 180
                    // minutes.
                    TimeSpan cacheTime = new TimeSpan(0, (int)(60d * cacheHours), 0);
                    key = getCacheKey(i);
                    if ((int)cacheHours != -1) Cache.DeleteCacheItemIfOlderThan(key, cacheTime);
                    cachedData = Cache.GetFromCache(key);
                }
            }

            if (isFile)
            {
                byte[] d = null;
                if (String.IsNullOrEmpty(cachedData))
                {
                    if (i.verb == "FILE")
                    {
                        // The URL itself is read as the path; its permission was checked above.
                        d = System.IO.File.ReadAllBytes(i.url);
                    }
                    else
                        d = makeHTTPRequest(i, r2.TableName).ReadBytes();
                    // A key exists only when caching is on, so nothing is saved with a cache time
                    // of 0.
                    if (!String.IsNullOrEmpty(key) && d != null)
                        Cache.SaveToCache(key, Convert.ToBase64String(d));
                }
                else
                {
                    d = Convert.FromBase64String(cachedData);
                }

                return new StringOrByteArray() { Bytes = d };
            }
            else
            {
                string d = "";

                if (String.IsNullOrEmpty(cachedData))
                {
                    if (i.verb == "FILE")
                        d = System.IO.File.ReadAllText(i.url);
                    else
                    {
                        d = makeHTTPRequest(i, r2.TableName)
                            .ReadString();
                    }
                    d = d.Trim();
                    // Example: "[1,2]" becomes "{DATA:[1,2]}", so JSON with an array at the top
                    // gets an object root. The wrapped form is what gets cached, and this applies
                    // to every text response, RawResponse included.
                    if (d.StartsWith("[") && d.EndsWith("]"))
                        d = "{DATA:" + d + "}";
                    // An empty response is not cached, so it is fetched again next time.
                    if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(d))
                        Cache.SaveToCache(key, d);
                }
                else
                {
                    d = cachedData;
                }
                var d2 = filterRegex(d, i.regEx);
                return new StringOrByteArray() { String = d2 };
            }
        }

        /// <summary>
        /// Matching ignores case. With no expression the input is returned unchanged; with no match
        /// the result is empty; otherwise only capture group 1 of the first match is returned.
        /// Example: "var data = (.*);" on "var data = {x:1};" returns "{x:1}". An expression
        /// without a group yields an empty string, because .NET returns an unsuccessful group with
        /// an empty value for a missing group number.
        /// </summary>
        string filterRegex(string input, string regEx)
        {
            if (String.IsNullOrEmpty(regEx))
            {
                return input;
            }
            Regex regex = new Regex(regEx, RegexOptions.IgnoreCase);
            MatchCollection matches = regex.Matches(input);
            if (matches.Count == 0)
            {
                return "";
            }
            foreach (var match in matches)
            {
                return ((Match) match).Groups[1].Value;
            }
            return input;
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Free;
        }

        /// <summary>
        /// Per-request snapshot of the parameter values, filled once in onRequestTable and passed
        /// down to every helper.
        /// </summary>
        private class Inputs
        {
            internal string userAgent;
            internal string url;
            internal string verb;
            internal string data;
            internal string contentType;
            internal string accept;
            internal string cookies;
            internal string headers;
            internal string headersDelimiter;
            internal string xpath;
            internal string userName;
            internal string pwd;
            internal string fileLocation;
            internal string requestStampParent;
            internal string requestStampChild;
            internal string regEx;
            internal bool encryptUrl;
            internal bool overwriteIfFileExists;
            internal bool removeInvalidChars;
            internal bool flattenChildHierarchies;
            internal bool includeAttributes;
            internal bool isFile;
            internal int cacheTimeInHours;
            internal int minimumTimeBetweenRequests;
            internal int? retryAfterGap;
            internal int? timeout;

            internal eHTTPMethod verbAsEnum()
            {
                // Parses case-insensitively, so "post" maps to POST; a name that is not an
                // eHTTPMethod member makes Enum.Parse throw.
                return (eHTTPMethod)Enum.Parse(typeof(eHTTPMethod), verb, true);
            }
        }

        /// <summary>
        /// Result of getWebOrFileResult: Bytes is set for binary results and String otherwise,
        /// never both.
        /// </summary>
        private class StringOrByteArray
        {
            internal string String;
            internal byte[] Bytes;

        }

        public override string LefAttributeName => "WEBCONN";
    }
}
