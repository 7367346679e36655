/*
 * Exposes Microsoft Dynamics CRM to the host as a connector with three data tables: a connection
 * check, a FetchXML query typed in directly, and a FetchXML query read from a local file.
 * PopulateTableSet builds the parameter objects and table definitions once. onRequestTable copies
 * each request's validated parameter values into a private Inputs object, and writeTable then acts
 * on that copy. For query tables, the code logs in through CrmServiceClient and re-sends the query
 * one page at a time. PageFetchXml stamps the paging attributes onto each page's request. Entity
 * attributes are flattened into DataTable columns that are created as they first appear.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace MSCRMConnector
{
    //---------------------------------------------------------------------------
    public class MSCRMConnector
        : APIConnectorBase, IUseNonStandardHTTPCalls
    {
        /// <summary>
        /// Used as the FetchXML count attribute on every page request, and quoted in the help text
        /// of the baseColumnsOnAllPagesOfResults parameter.
        /// </summary>
        private const int DEFAULT_PAGE_SIZE = 5000;

        /// <summary>
        /// Serves as the name of the connection string parameter and is readable from elsewhere in
        /// the assembly.
        /// </summary>
        internal static readonly string ConnectionStringKey = "connectionString";

        private const string RESPONSE_TIME_COL = "response_time_ms";
        /// <summary>
        /// The order matters: the CanAuthenticate rows are added by position, so "Status" takes the
        /// first value, "Error" the second, and so on through response_time_ms.
        /// </summary>
        private static readonly string[] CAN_AUTH_COLS = new string[] { "Status", "Error", "UserID", "OrganisationID", "BusinessUnitId", "Version", "response_time_ms" };

        //---------------------------------------------------------------------------
        public override string Name => "Garvovex Microsoft Dynamics CRM Connector";

        //---------------------------------------------------------------------------
        /// <summary>
        /// Override this to provide a valid URL to display in a browser to open the online help guide for this connector.
        /// </summary>
        public override string HelpUrl => ConvertHelpIdToURL("helpid:MSCRM_connector");

        //-----------------------------------------------------------------------------
        ParameterSimple pConnectionString;
        /// <summary>
        /// These parameter objects are instance fields shared by every request; onRequestTable
        /// reads their current values only inside the validation callback.
        /// </summary>
        ParameterSimple pFetchXML;
        ParameterSimple pFetchXMLFile;
        ParameterSimple pBaseColumnsOnAllPagesOfResults;
        ParameterSimple pMaxRows;

        //---------------------------------------------------------------------------
        protected override void PopulateTableSet(TableSet ts)
        {
            // The value is stored encrypted, flagged as a connection parameter, and checked by
            // ConnectionStringChecker, which receives the integrated-mode flag and the negated
            // local-host-access flag.
            pConnectionString = new ParameterSimple(ConnectionStringKey) { ParameterMode = eInputParameterMode.Required, Label = "Connection String", Type = eInputParameterType.String, UiType = eParameterExUIType.Textbox, Encrypted = true };
            pConnectionString.Notes = "See " + buildLink("https://msdn.microsoft.com/en-us/library/mt608573.aspx", "this page") + " and note in particular the RequireNewInstance parameter.";
            pConnectionString.IsConnectionParam = true;
            pConnectionString.AddValidationRule(new CustomValidationRule(new ConnectionStringChecker(HostServices.Environment.IsRunningIntegratedInSense, !HostServices.Environment.AllowLocalHostAccess).CheckConnectionString, "Is MS CRM Connections string."));

            if (!HostServices.Environment.IsRunningIntegratedInSense)
            {
                // This replaces the Notes set above, so the link text survives only in integrated
                // mode.
                pConnectionString.Notes = "If you delete this parameter from the generated load script, the value stored in the settings will be used.";
            }

            // Minimum 1, so a zero or negative limit is rejected by validation; when the value is
            // absent, writeTable treats the row limit as int.MaxValue.
            pMaxRows = new ParameterSimple("maxRows") { ParameterMode = eInputParameterMode.Optional, Label = "Max Rows", Notes = "Useful if you want to just return a few results to be able to generate the load request.", Minimum = 1, Maximum = int.MaxValue, Type = eInputParameterType.Integer };

            pFetchXML = new ParameterSimple("fetchXML") { ParameterMode = eInputParameterMode.Optional, Label = "FetchXML", Notes = "Fetch is a proprietary query language that is used in Microsoft Dynamics CRM.", Type = eInputParameterType.SQL, UiType = eParameterExUIType.Code, InputHeight = 500 };

            pFetchXMLFile = new ParameterSimple("fetchXMLFile") { ParameterMode = eInputParameterMode.Optional, Label = "File Containing FetchXML Query", Notes = "Fetch is a proprietary query language that is used in Microsoft Dynamics CRM.", Type = eInputParameterType.String };

            // Defaults to false, so each page is written and cleared as soon as it is read; with
            // the default value, the parameter is left out of additional URL parameters.
            pBaseColumnsOnAllPagesOfResults = new ParameterSimple("baseColumnsOnAllPagesOfResults") { Type = eInputParameterType.Boolean, ParameterMode = eInputParameterMode.Optional, Label = "Check All Data For Columns", Notes = "By default this connector uses only the first page of up to " + DEFAULT_PAGE_SIZE + " results to establish the columns for the results table. Set this to check all pages of data, " +
                "this will result in higher memory usage for the connector.", DefaultValue = false.ToString(), InitialUIValue = false.ToString(), AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.AlwaysWithNoSendIfDefault };
            

            // Status "OK" marks success and the Error column carries the failure text; writeTable
            // fills exactly these columns.
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("Status", "OK", "Error")
                .SetSchema(CAN_AUTH_COLS)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()))
                .AsRequired(pConnectionString);

            // Schemaless because the columns come from whatever attributes the returned entities
            // carry, so no schema can be declared in advance.
            ts.AddTableDefinition("FetchXML")
                .SetSchemaless(eSchemaErrorMode.SchemaNotVerifiable)
                .AsRequired(pConnectionString, pFetchXML)
                .AsOptional(pMaxRows, pBaseColumnsOnAllPagesOfResults)
                .SetNotes("Allows you to run a <a href='https://msdn.microsoft.com/en-us/library/gg328332.aspx' target='_blank'>FetchXML</a> query.<br /><br />" +
                "<a href='https://msdn.microsoft.com/en-us/library/gg328332.aspx' target='_blank'>FetchXML</a> is a proprietary query language that is used in Microsoft Dynamics CRM. It is based on a schema that describes the capabilities of the language. The FetchXML language supports similar query capabilities as query expression.");

            // Same behaviour as FetchXML, except that the query text is read from a path on the
            // local file system, which the host must allow.
            ts.AddTableDefinition("FetchXMLFromFile")
                .SetSchemaless(eSchemaErrorMode.SchemaNotVerifiable)
                .AsRequired(pConnectionString, pFetchXMLFile)
                .AsOptional(pMaxRows, pBaseColumnsOnAllPagesOfResults)
                .SetNotes("Allows you to run <a href='https://msdn.microsoft.com/en-us/library/gg328332.aspx' target='_blank'>FetchXML</a> query stored in a local file.<br /><br />" +
                "<a href='https://msdn.microsoft.com/en-us/library/gg328332.aspx' target='_blank'>FetchXML</a> is a proprietary query language that is used in Microsoft Dynamics CRM. It is based on a schema that describes the capabilities of the language. The FetchXML language supports similar query capabilities as query expression.")
                .AddSpecialTableRequirements(eSpecialTableRequirement.RequiresLocalFileSystemAccessForDataLoad);

            // Has no parameters; requesting it always ends in the contact-us exception thrown in
            // writeTable.
            ts.AddTableDefinition("OtherData").SetNotes("Please contact us if there is other data in MS CRM you would like to be able to access.");

        }

        //---------------------------------------------------------------------------
        protected override void onRequestTable(RequestPackage r)
        {
            // A per-request snapshot, so writeTable never reads the shared parameter fields.
            Inputs i = new Inputs();
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.connectionString       = pConnectionString.CurrentValue;
                i.fetchXML = pFetchXML.CurrentValue;
                i.fetchXMLFile = pFetchXMLFile.CurrentValue;
                i.baseColumnsOnAllPagesOfResults = pBaseColumnsOnAllPagesOfResults.CurrentValueAsBool();
                // Null when the optional parameter is not supplied; the paging loop then uses
                // int.MaxValue as its limit.
                i.maxRows = pMaxRows.CurrentValueAsInt();

                if (HostServices.Environment.IsRunningIntegratedInSense)
                {
                    // In integrated preview mode the limit is clamped: a value at or below
                    // SENSE_PREVIEW_ROW_LIMIT is kept, while a missing value or a larger one
                    // becomes SENSE_PREVIEW_ROW_LIMIT.
                    if (r.Environment == eEnvironment.Preview) { i.maxRows = i.maxRows.HasValue && i.maxRows.Value <= CONSTS.SENSE_PREVIEW_ROW_LIMIT ? i.maxRows.Value : CONSTS.SENSE_PREVIEW_ROW_LIMIT; }
                }

            });

            // Runs after the validation callback has filled the Inputs object.
            writeTable(r, i);
        }

        //---------------------------------------------------------------------------
        private IOrganizationService login(Inputs i)
        {
            // Uses the web proxy client when one exists and falls back to the service proxy
            // otherwise; an exception is thrown only when LastCrmError is set and neither proxy is
            // available.
            CrmServiceClient clientProxy = new CrmServiceClient(i.connectionString);
            IOrganizationService       service     = clientProxy.OrganizationWebProxyClient != null ? (IOrganizationService)clientProxy.OrganizationWebProxyClient : (IOrganizationService)clientProxy.OrganizationServiceProxy;

            if (!String.IsNullOrEmpty(clientProxy.LastCrmError) && (object)service == null)
            {
                throw new APIConnectorException("Could not authenticate with server, LastCrmError=" + clientProxy.LastCrmError + ".", this);
            }
            else
            {
                return service;
            }
        }

        //---------------------------------------------------------------------------
        private void writeTable(RequestPackage r, Inputs i)
        {
            // Each case keys on the table names defined in PopulateTableSet; any other name
            // reaches the unsupported-table exception.
            string table = r.TableName;

            switch (table)
            {
                case "CanAuthenticate":
                    using (DataTable dt2 = DataHelper.CreateEmptyDataTable(CAN_AUTH_COLS))
                    {
                        // The response time column is typed as an integer before any row is added,
                        // so the elapsed milliseconds written later are stored as a number.
                        dt2.Columns[RESPONSE_TIME_COL].DataType = typeof(Int32);

                        // The stopwatch starts before login, so the measured time covers
                        // authentication plus WhoAmI.
                        Stopwatch       sw = Stopwatch.StartNew();
                        DataRow datarow = null;
                        try
                        {
                            IOrganizationService service = login(i);
                            DateTime        callStartTime = DateTime.Now;

                            // For DEV related stuff see https://msdn.microsoft.com/en-gb/library/dn430340.aspx
                            WhoAmIResponse resp = (WhoAmIResponse)service.Execute(new WhoAmIRequest());
                            // Stopped before the version request, so RetrieveVersionRequest is not
                            // part of response_time_ms.
                            sw.Stop();
                            TrackAPICall(callStartTime, TrackingInfo.Table(r.TableName, ExtraInfo.Create("WhoAmIRequest")));

                            callStartTime = DateTime.Now;
                            RetrieveVersionResponse versionResp = (RetrieveVersionResponse)service.Execute(new RetrieveVersionRequest());

                            TrackAPICall(callStartTime, TrackingInfo.Table(r.TableName, ExtraInfo.Create("RetrieveVersionRequest")));

                            // Six values fill the first six columns; response_time_ms stays empty
                            // until the assignment after the try block.
                            datarow = dt2.Rows.Add("OK", "", resp.UserId.ToString(), resp.OrganizationId.ToString(), resp.BusinessUnitId.ToString(), versionResp.Version);
                        }
                        catch (NullReferenceException ex)
                        {
                            sw.Stop();
                            string message = ex.Message;
                            if (i.connectionString.ToLower().Contains("url=http://")) { message += " (are you sure your connection string is correct and should not use https rather than http?)"; }
                            // Only Status and Error are filled; the identity and version columns
                            // stay empty on failure.
                            datarow = dt2.Rows.Add("Error", message);
                        }
                        catch (Exception ex)
                        {
                            sw.Stop();
                            datarow = dt2.Rows.Add("Error", ex.Message);
                        }

                        // Every path through the try block adds a row, so the elapsed time is
                        // always recorded before the single write.
                        if (datarow != null) { datarow[RESPONSE_TIME_COL] = sw.ElapsedMilliseconds; }
                        r.WriteSingle(dt2);
                    }
                    break;

                case "FetchXMLFromFile":
                case "FetchXML":
                    // Login happens before the file is read, so an authentication failure is
                    // reported even when the file path is bad.
                    IOrganizationService org = login(i);

                    string fetchXmlToUse = "";
                    if (r.TableName.EndsWith("FromFile"))
                    {
                        // The path is checked against the host's file access rules before
                        // File.ReadAllText touches it.
                        HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.fetchXMLFile);
                        fetchXmlToUse = System.IO.File.ReadAllText(i.fetchXMLFile);
                    }
                    else
                    {
                        fetchXmlToUse = i.fetchXML;
                    }

                    FetchExpression expr = new FetchExpression(fetchXmlToUse);

                    // Starts at int.MaxValue, so with no maxRows the loop ends only when the
                    // server reports no more records, on cancellation, or when a page returns no
                    // entity collection.
                    int      rowCount     = int.MaxValue;
                    if (i.maxRows != null) { rowCount = (int)i.maxRows; }
                    int?     prevPageColumnCount = null;
                    int      total        = 0;
                    bool     getNextPage  = false;
                    // Empty on the first page, so PageFetchXml adds no paging-cookie attribute to
                    // the first request.
                    string   pagingCookie = "";

                    // Starts with no columns; they are added as attribute names first appear in
                    // any entity.
                    DataTable dt = new DataTable();

                    // Returns the new column, or null when the column already exists, so callers
                    // get a column only on its first appearance.
                    Func<string, DataColumn> addColIfNotPresent = c => dt.Columns.Contains(c) ? null : dt.Columns.Add(c);
                    Action<string, FormattedValueCollection, DataRow> addFormattedVal = (name, formattedVals, row) => {
                        string formattedVal = "";
                        // A "_Formatted" column is created only once some entity carries a
                        // formatted value for that attribute; rows without one leave it empty.
                        if (formattedVals.TryGetValue(name, out formattedVal))
                        {
                            addColIfNotPresent(name + "_Formatted");
                            row[name + "_Formatted"] = formattedVal;
                        }
                    };

                    // The query is converted to a QueryExpression only so that its ColumnSet can
                    // decide which plain attribute values are kept.
                    FetchXmlToQueryExpressionResponse response = TrackAPICall(() => {
                        FetchXmlToQueryExpressionRequest request = new FetchXmlToQueryExpressionRequest { FetchXml = fetchXmlToUse };
                        return (FetchXmlToQueryExpressionResponse)org.Execute(request);
                    }
                    , TrackingInfo.Table(r.TableName, ExtraInfo.Create("FetchXmlToQueryExpressionResponse")));

                    PageFetchXml pager = new PageFetchXml();

                    // Incremented before each request, so the first request is page 1.
                    int           currentPageNumber = 0;
                    // Setting getNextPage to true ends the loop once the current page has been
                    // processed and written.
                    while (!getNextPage)
                    {
                        currentPageNumber++;
                        // The original query text is parsed again on each page, and page, count
                        // and cookie attributes are added, so settings from earlier pages never
                        // build up.
                        string request = pager.CreateXml(fetchXmlToUse, pagingCookie, currentPageNumber, DEFAULT_PAGE_SIZE);

                        // Checked before the request goes out; breaking here skips the page, and
                        // the code after the loop still runs.
                        if (r.Progress.Cancelled) { break; }

                        RetrieveMultipleRequest fetchRequest = new RetrieveMultipleRequest
                        {
                            Query = new FetchExpression(request)
                        };

                        // record response time of API calls for debugging slow loading loading scripts
                        DateTime callStartTime   = DateTime.Now;
                        RetrieveMultipleResponse fetchResponse = (RetrieveMultipleResponse)org.Execute(fetchRequest);
                        EntityCollection         returnCollection       = fetchResponse.EntityCollection;
                        // Records the time of each page call, tagged with its page number.
                        TrackAPICall(callStartTime, TrackingInfo.TableAndPage(r.TableName, currentPageNumber, ExtraInfo.Create("RetrieveMultipleRequest")));

                        // The column count in the trace comes from the first entity only; other
                        // entities may carry more or fewer attributes.
                        Logger.Trace(this, string.Format("{0} Entities x {1} columns returned for page {2}", returnCollection.Entities.Count, 
                            returnCollection.Entities.Count > 0 ? returnCollection.Entities.First().Attributes.Count : 0, currentPageNumber));

                        // Progress is reported as a running count with zero as the total, so this
                        // is only a warning.
                        if (returnCollection.TotalRecordCount <= 0)
                        {
                            Logger.Warn(this, string.Format(".TotalRecordCount={0}, not expected. This means we cannot report progress.", returnCollection.TotalRecordCount));
                        }

                        // When more records exist, the cookie from this page is kept for the next
                        // request.
                        if (!returnCollection.MoreRecords)
                        {
                            getNextPage = true;
                        }
                        else
                        {
                            pagingCookie = returnCollection.PagingCookie;
                        }

                        // A missing collection ends paging; an empty collection on the first page
                        // throws instead.
                        if (returnCollection.Entities == null) { break; }

                        // If no rows found go no further.
                        if (currentPageNumber == 1 && returnCollection.Entities.Count == 0) { throw new APIConnectorException("No rows (Entities) found.", this); }

                        // Each entity becomes one row; attributes it lacks leave their columns
                        // empty.
                        foreach (Entity curEnt in returnCollection.Entities)
                        {
                            DataRow row = dt.NewRow();

                            foreach (KeyValuePair<string, object> keypair in curEnt.Attributes)
                            {
                                if (keypair.Value is EntityReference)
                                {
                                    // When reading a view it makes the second column the schemaname_value
                                    // if reading an entity it uses the logicalname of the column

                                    EntityReference er = keypair.Value as EntityReference;
                                    // A lookup becomes three columns; for example a key
                                    // "parentcustomerid" yields parentcustomerid_Id,
                                    // parentcustomerid_LogicalName and parentcustomerid_Name, but
                                    // no parentcustomerid column itself.
                                    addColIfNotPresent(keypair.Key + "_Id");
                                    addColIfNotPresent(keypair.Key + "_LogicalName");
                                    addColIfNotPresent(keypair.Key + "_Name");
                                    row[keypair.Key + "_Id"]          = er.Id.ToString();
                                    row[keypair.Key + "_LogicalName"] = er.LogicalName;
                                    row[keypair.Key + "_Name"]        = er.Name;
                                    addFormattedVal(keypair.Key, curEnt.FormattedValues, row);
                                }
                                else if (keypair.Value is OptionSetValue)
                                {
                                    OptionSetValue osv = keypair.Value as OptionSetValue;
                                    addColIfNotPresent(keypair.Key);

                                    // Stores the integer option code; the label, if any, goes into
                                    // the _Formatted column.
                                    row[keypair.Key] = osv.Value;
                                    addFormattedVal(keypair.Key, curEnt.FormattedValues, row);
                                }
                                else if (keypair.Value is AliasedValue)
                                {
                                    AliasedValue av = keypair.Value as AliasedValue;
                                    addColIfNotPresent(keypair.Key);
                                    addColIfNotPresent(keypair.Key + "_LogicalName");

                                    // The inner value is stored as returned, and the source
                                    // attribute's logical name goes into the matching _LogicalName
                                    // column.
                                    row[keypair.Key] = av.Value;
                                    row[keypair.Key + "_LogicalName"] = av.AttributeLogicalName;

                                    addFormattedVal(keypair.Key, curEnt.FormattedValues, row);
                                }
                                else if (keypair.Value is Money)
                                {
                                    Money m = keypair.Value as Money;
                                    addColIfNotPresent(keypair.Key);

                                    // Stores the decimal amount; the currency-formatted text goes
                                    // into _Formatted when present.
                                    row[keypair.Key] = m.Value;
                                    addFormattedVal(keypair.Key, curEnt.FormattedValues, row);
                                }
                                else if (response.Query.ColumnSet.AllColumns || response.Query.ColumnSet.Columns.Contains(keypair.Key))
                                {
                                    // Plain values are kept only if the query's column set names
                                    // them or has all columns. Other attribute types are handled by
                                    // the branches above.
                                    DataColumn newColumn = addColIfNotPresent(keypair.Key);
                                    // In integrated mode, DateTime values are written as invariant
                                    // strings in DATE_TIME_FORMAT_STRING. The tag is set through
                                    // the null-conditional call because newColumn is non-null only
                                    // on the column's first appearance.
                                    if (HostServices.Environment.IsRunningIntegratedInSense)
                                    {
                                        if (keypair.Value is DateTime)
                                        {
                                            newColumn?.EXT_SetDataColumnTag(eDataType.TimestampAsString, CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING);
                                            row[keypair.Key] = ((DateTime)keypair.Value).EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING); 
                                        }
                                        else { row[keypair.Key] = keypair.Value; }
                                    }
                                    else { row[keypair.Key] = keypair.Value; }
                                    addFormattedVal(keypair.Key, curEnt.FormattedValues, row);
                                }
                            }

                            // Added before the limit check, so the row that reaches the limit is
                            // included.
                            dt.Rows.Add(row);

                            total++;
                            // For example, with maxRows 10 the loop stops after the tenth row of
                            // page 1 and requests no further pages, even though each page asks for
                            // up to DEFAULT_PAGE_SIZE entities.
                            if (total >= rowCount)
                            {
                                getNextPage = true;
                                break;
                            }

                            // Progress is updated every 1000 rows, for example at 1000, 2000 and
                            // so on.
                            if (total % 1000 == 0) { r.Progress.Set(0, total, "Retrieved " + total + " records (total count not available)."); }
                        }

                        // Confirm that number of columns is stable across pages
                        if (prevPageColumnCount != null && prevPageColumnCount != dt.Columns.Count && !i.baseColumnsOnAllPagesOfResults)
                        {
                            // Raised only in per-page mode, because earlier pages have already
                            // been written with fewer columns.
                            string          message = string.Format("It appears the number of columns in the table has changed from {0} to {1} in the latest page of data and these additional columns will not have been written to the output.", 
                                prevPageColumnCount, dt.Columns.Count);
                            Logger.Warn(this, message);
                        }
                        // Updated after every page, so each comparison is against the page just
                        // before.
                        prevPageColumnCount = dt.Columns.Count;

                        // If base columns on only first page of data then drop the rows already retrieved to save memory as we have already read in the data to get the columns.
                        if (!i.baseColumnsOnAllPagesOfResults)
                        {
                            // Write current page
                            r.Write(dt);
                            // Clearing rows keeps the columns, so later pages reuse the same
                            // schema and add to it.
                            dt.Rows.Clear();
                        }

                    }

                    // Write all pages at once.
                    if (i.baseColumnsOnAllPagesOfResults) { r.WriteSingle(dt); }
                    else
                    {
                        // If base only on first page, then write first page
                        if (dt.Rows.Count > 0) { r.Write(dt); }
                    }

                    // In per-page mode every page is written inside the loop; in all-pages mode
                    // the table is written once after the loop.
                    break;

                case "OtherData":
                    // Raised for every OtherData request, with or without parameters.
                    throw new APIConnectorException(GetContactUsMessage(), this);
                    

                // Reached for any table name not listed above.
                default: throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }

        }

        //---------------------------------------------------------------------------
        public override ePriceBand GetPriceBand()
        {
            // Always returns band Four.
            return ePriceBand.Four;
        }

        //---------------------------------------------------------------------------
        public override string LefAttributeName => "MSCRM";


        //---------------------------------------------------------------------------
        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            // No terms-of-use links are supplied.
            return Enumerable.Empty<UsefulLink>();
        }


        /// <summary>
        /// Tags the connector as Deprecated for the host.
        /// </summary>
        public override IEnumerable<string> Tags => new string[] { "Deprecated" };

        /// <summary>
        /// Filled inside the validation callback; maxRows is nullable because the parameter is
        /// optional.
        /// </summary>
        private class Inputs
        {
            internal string connectionString;
            internal string fetchXML;
            internal string fetchXMLFile;
            internal bool baseColumnsOnAllPagesOfResults;
            internal int? maxRows;
        }
    }

    /// <summary>
    /// Adds paging attributes to the root element of a FetchXML query and returns the query as
    /// text.
    /// </summary>
    class PageFetchXml
    {
        public string CreateXml(string xml, string cookie, int page, int count)
        {
            // DTD processing is prohibited on the reader before the text is loaded.
            XmlTextReader reader = new XmlTextReader(new StringReader(xml))
            {
                DtdProcessing = DtdProcessing.Prohibit
            };

            XmlDocument doc = Xml.CreateSafeXmlDocument();
            doc.Load(reader);

            // The string overload parses the text and passes the document to the XmlDocument
            // overload.
            return CreateXml(doc, cookie, page, count);
        }

        public string CreateXml(XmlDocument doc, string cookie, int page, int count)
        {
            // The attributes go on the document element, which is the fetch element in a FetchXML
            // query.
            XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

            // Omitted when the cookie is null or empty, as on the first page.
            if (!String.IsNullOrEmpty(cookie))
            {
                XmlAttribute pagingAttr = doc.CreateAttribute("paging-cookie");
                pagingAttr.Value = cookie;
                // XmlAttributeCollection.Append replaces an existing attribute of the same name,
                // so any page, count or cookie already in the query is overridden.
                attrs.Append(pagingAttr);
            }

            XmlAttribute pageAttr = doc.CreateAttribute("page");
            pageAttr.Value = System.Convert.ToString(page);
            attrs.Append(pageAttr);

            XmlAttribute countAttr = doc.CreateAttribute("count");
            countAttr.Value = System.Convert.ToString(count);
            attrs.Append(countAttr);

            XmlAttribute trcAttr = doc.CreateAttribute("returntotalrecordcount");
            // Asks the server to fill TotalRecordCount, which the paging loop checks before
            // warning.
            trcAttr.Value = "true";
            attrs.Append(trcAttr);

            // 1024 is only the builder's starting capacity; it grows as needed.
            StringBuilder sb = new StringBuilder(1024);
            StringWriter sw = new StringWriter(sb);

            XmlTextWriter xtw = new XmlTextWriter(sw);
            doc.WriteTo(xtw);
            // Closing flushes the writer, so the builder holds the whole document when it is read.
            xtw.Close();

            return sb.ToString();
        }
    }
}
