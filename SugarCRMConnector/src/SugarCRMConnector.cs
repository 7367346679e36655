/*
 * Exposes records from a CRM REST API as tables for a host connector framework. PopulateTableSet
 * declares the connection and query parameters and registers a connection-check table, one table
 * per built-in module, a custom-module table, a custom-request table and a raw XML table.
 * onRequestTable copies the current parameter values into an Inputs snapshot, builds an
 * authenticated API client from it, then routes on the table name. The connection check writes a
 * single status row, the raw table converts the JSON response to XML, and every listing table
 * streams chunks of XML nodes from ListModule into typed data tables. A shared static map of known
 * date columns drives both that typing and the extra fields from GetAdditionalFields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;

using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace SugarCRMConnector
{
    public class SugarCRMConnector : APIConnectorBase
    {
		/// <summary>
		/// Parameter objects are instance fields shared by every request; they are built in
		/// PopulateTableSet and only read in onRequestTable through the Inputs snapshot.
		/// </summary>
		private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pCustomRequest;
		private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pCustomRequestXml;
		private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pUserName;
		private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pPwd;
	    private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pPlatform;
		private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pBaseUrl;
	    private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pModuleName;
        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pXPath;
		/// <summary>
		/// Each entry becomes a table of the same name and is passed unchanged to ListModule as the
		/// module name; onRequestTable also uses Contains on this list to recognise a module
		/// listing request.
		/// </summary>
		private readonly List<string> MODULES = new List<string> {
		"Accounts",
		"Contacts",
		"Leads",
		"Opportunities",
		"Forecasts",
		"Meetings",
		"Calls",
		"Tasks",
		"Products",
		"Reports",
		"Notes",
		"Contracts",
		};
		
		/// <summary>
		/// Optional on the module, custom-module and custom-request tables; max_num keeps a minimum
		/// of 1, and an unset value reaches ListModule as null.
		/// </summary>
		private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple _pMaxNum;
	    private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple _pOrderBy;
		
	    public override string Name { get { return "Garvovex SugarCRM Connector"; } } 
		public override string HelpUrl { get { return APIConnectorInterfaces.APIConnectorBase.ConvertHelpIdToURL("helpid:SugarCRM_connector"); } }

        
        public override string APIVersion { get { return "v11"; } }
        
		/// <summary>
		/// A new client is built on every call from the request snapshot. SetCreds runs before it
		/// is returned because each caller authenticates straight away with Auth or
		/// AuthIfNecessary.
		/// </summary>
		private SugarCRMAPI GetSugarCrmConn(Inputs i)
        {
            var conn = new SugarCRMAPI(DataHelper, this.HostServices.GetHttpHelper(false), this.HostServices.APICallTracker, this.Logger, i.baseUrl, this.HostServices.OAuth2AccessTokenCachingService);
		    conn.SetCreds(i.userName, i.pwd, i.platform);
		    return conn;
		}

        protected override void PopulateTableSet(TableSet ts)
        {
			// Appended to the notes of the listing and raw tables.
			var noteAboutColumns = "Note - the columns will be based on the first page of data returned from the API only.";

			
		    // The connection parameters are optional at parameter level; each table makes them
		    // required through AsRequired, except platform.
		    pBaseUrl = new ParameterSimple("baseUrl") { Label = "Base Url", Notes = @"e.g. https://demo.sugaropencloud.eu/xxxx/yyyy/zzzz", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING, AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.INCLUDE_IN_QUERYSTRING_AND_IN_CACHING_SERVICE, IsConnectionParam = true };
			
			// The boolean arguments come from the host environment: localhost blocking is on when
			// running integrated or when local host access is not allowed, so it is off only when
			// neither holds.
			pBaseUrl.AddValidationRule(new HttpHttpsValidationRule(this.HostServices.Environment.IsRunningIntegratedInSense));
            pBaseUrl.AddValidationRule(new BlockLocalhostUrlValidationRule(this.HostServices.Environment.IsRunningIntegratedInSense || !this.HostServices.Environment.AllowLocalHostAccess));
		    pUserName = new ParameterSimple("userName") { Label = "Username", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING, AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.INCLUDE_IN_QUERYSTRING_AND_IN_CACHING_SERVICE, IsConnectionParam = true};
		    
            // Stored encrypted and shown as a password field; its value is still read in plain
            // form through CurrentValue for SetCreds.
            pPwd = new ParameterSimple("passwordEncrypted") { Label = "Password", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.STRING, UiType = eParameterExUIType.PASSWORD_WITH_EYE, Encrypted = true, AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.INCLUDE_IN_QUERYSTRING_AND_IN_CACHING_SERVICE, IsConnectionParam = true };

			// Defaults to "base"; it is passed to SetCreds alongside the username and password.
			pPlatform = new ParameterSimple("platform") { Label = "Platform", ParameterMode = eInputParameterMode.OPTIONAL, DefaultValue = "base", Notes = @"For a given platform, the REST API only allows a single session at a time. You can use this if needed to isolate this connection. Do not use random or changing values.", AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.INCLUDE_IN_QUERYSTRING_AND_IN_CACHING_SERVICE, IsConnectionParam = true };

			pModuleName = new ParameterSimple("moduleName") { Label = "Custom Module Name", Notes = @"This may be case sensitive.", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.STRING };

			pCustomRequest = new ParameterSimple("customRequest") { Label = "Custom Request", Notes = @"You should only enter the part after the base URL you set in the connection. E.g. if you want to make a request to http://www.YOUR_BASE_URL.com/customodule?param=value, you should enter only 'customodule?param=value' for the Custom Request. Note that the value may be case sensitive.", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.STRING };

		    // Shares the first constructor argument with pCustomRequest but is read separately
		    // into customRequestForAsXml, which only the CustomRequestAsXml table uses.
		    pCustomRequestXml = new ParameterSimple("customRequest","customRequestForAsXML") { Label = "Custom Request", Notes = @"e.g. 'Contacts/count'. Note - this may be case sensitive.", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.STRING };

            // The DATA root in the default matches the root element name CustomRequestAsXml gives
            // its converted JSON, which is why the note points users there to find a path.
            pXPath = new ParameterSimple("xPath") { Label = "XPath", Notes = @"Used to select a particular table from an XML document. e.g. DATA/modules/*. Run CustomRequestAsXml first and inspect the result to find what you need to use this input. Note this table will only filter out duplicates if the default XPath is not changed." , DefaultValue = "DATA/records", ParameterMode = eInputParameterMode.REQUIRED};

		    _pMaxNum = new ParameterSimple("max_num"){Label = "Maximum Results", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.INTEGER, Minimum = 1};
            // Defaults to an empty string and is marked for the request body rather than the query
            // string.
            _pOrderBy = new ParameterSimple("order_by") { Label = "Order By", Notes = @"Example: name:DESC,account_type:DESC,date_modified:ASC", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.STRING, UiType = eParameterExUIType.DEFAULT, DefaultValue = "", AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.BODY };

            // The check table looks for the value "OK" in a column named Status, which is exactly
            // what onRequestTable writes when authentication succeeds; any other text counts as
            // failure.
            tableSet.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("Status", "OK", "Status").AsRequired(pUserName, pPwd, pBaseUrl).AsOptional(pPlatform).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            MODULES.ForEach(m =>
            {
                tableSet.AddTableDefinition(m).SetNotes($"Retrieves records from the {m} module. <br/><br/> " + noteAboutColumns).AsRequired(pUserName, pPwd, pBaseUrl).AsOptional(pPlatform, _pMaxNum, _pOrderBy);
            });
            // CustomModule passes the user-supplied module name in place of a built-in one; the
            // name may be case sensitive.
            tableSet.AddTableDefinition("CustomModule").AsRequired(pUserName, pPwd, pBaseUrl, pModuleName).AsOptional(pPlatform, _pMaxNum, _pOrderBy).SetNotes("Allows you to retrieve a custom module - specify the custom module's name and the connector will attempt to retrieve all the records. <br/><br/> " + noteAboutColumns);
            tableSet.AddTableDefinition("CustomRequest").AsRequired(pUserName, pPwd, pBaseUrl).AsOptional(pPlatform).AsRequired(pCustomRequest).AsOptional(pXPath, _pMaxNum).SetNotes($"Allows you to retrieve, for example <a href='{HelpUrl}' target='_blank'>related records</a>, for a module.<br /><br />This table will attempt to page through any records elements in the returned XML, including automatically paging through result sets.<br /><br />" + noteAboutColumns);
            tableSet.AddTableDefinition("CustomRequestAsXml").SetIsRaw(TableDefinition.eRawDataType.XML).AsRequired(pUserName, pPwd, pBaseUrl, pCustomRequestXml).AsOptional(pPlatform).SetNotes(@"Allows you to run a custom request and receive the results as XML.<br /><br />For example you could run 'Contacts/count' to get a count of all the Contacts.<br /><br />" + noteAboutColumns);

        }

        /// <summary>
        /// Keys are exact column names. date_closed is a plain date, and date_closed_timestamp is
        /// forced to String so it is not inferred as a date.
        /// </summary>
        static readonly string DefaultDateTimeFormat = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_K;
        static readonly string DefaultDateFormat = "yyyy-MM-dd";
        static readonly Dictionary<string, DataTypeInfo> ColumnNameToDataTypeInfo = new Dictionary<string, DataTypeInfo>
        {
            ["date_entered"] = new DataTypeInfo { DataType = eDataType.DateTime, DateFormat = DefaultDateTimeFormat },
            ["date_modified"] = new DataTypeInfo { DataType = eDataType.DateTime, DateFormat = DefaultDateTimeFormat },
            ["date_start"] = new DataTypeInfo { DataType = eDataType.DateTime, DateFormat = DefaultDateTimeFormat },
            ["date_end"] = new DataTypeInfo { DataType = eDataType.DateTime, DateFormat = DefaultDateTimeFormat },
            ["date_due"] = new DataTypeInfo { DataType = eDataType.DateTime, DateFormat = DefaultDateTimeFormat },
            ["date_closed"] = new DataTypeInfo { DataType = eDataType.Date, DateFormat = DefaultDateFormat },
            ["date_closed_timestamp"] = new DataTypeInfo { DataType = eDataType.String },
        };
        /// <summary>
        /// Per-request copy of every parameter value, so later steps never read the shared
        /// parameter fields; max_num is nullable because no limit may be set.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1134:Attributes should not share line", Justification = "Reviewed.")]
        class Inputs { internal string userName; internal string pwd; internal string platform; internal string baseUrl; internal string moduleName; internal string customRequest;
            internal string customRequestForAsXml; internal string xPath; internal int? max_num; internal string orderBy; }

        protected override void onRequestTable(RequestPackage r)
        {
            // Take snapshot of bound variables used for filtering. (only a few in this case, but could be many in more complicated cases).
            Inputs i = new Inputs();
            // Values are copied inside this callback so the rest of the request works only from
            // the snapshot, even if another request updates the shared parameters afterwards.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () => 
			{
			    i.userName = pUserName.CurrentValue;
                i.pwd = pPwd.CurrentValue; 
				i.baseUrl = pBaseUrl.CurrentValue;
				i.platform = pPlatform.CurrentValue;
				i.moduleName = pModuleName.CurrentValue;
				i.customRequest = pCustomRequest.CurrentValue;
                i.xPath = pXPath.CurrentValue;
				i.customRequestForAsXml = pCustomRequestXml.CurrentValue;
				i.max_num = _pMaxNum.CurrentValueAsInt();
                i.orderBy = _pOrderBy.CurrentValue;
			});
			
            // Auth(true) is forced here and every exception is caught, so a failed connection
            // still produces a single status row holding the error text instead of throwing.
            if (r.TableName == "CanAuthenticate")
            {

                using (var t = DataHelper.CreateEmptyDataTable("Status"))
                {
                    try
                    {
                        var conn = GetSugarCrmConn(i);
                        conn.Auth(true);
                        t.Rows.Add("OK");
                    }
                    catch (System.Exception ex)
                    {
                        var msg = ex.Message;
                        // When a web exception with a non-empty response body is found, the body
                        // is appended after a space; a message "X" with body "Y" gives "X Y".
                        var webexd = WebExceptionDetails.FindAndParseWebException(ex);
                        if (webexd != null)
                        {
                            var body = webexd.ResponseBody;
                            if (!string.IsNullOrEmpty(body))
                            {
                                msg = msg + " " + body;
                            }
                        }
                        t.Rows.Add(msg);
                    }
                    r.Write(t);
                }
                // Returning here keeps the check table from reaching the listing branch below.
                return;
            }

            if (r.TableName == "CustomRequestAsXml")
            {   
                var conn = GetSugarCrmConn(i);
                conn.AuthIfNecessary(false);
                    
                var customRequest = i.customRequestForAsXml;
				var json = conn.MakeRequest(customRequest, TrackingInfo.Table(r.TableName, ExtraInfo.Create(customRequest))).ReadString();
                // A top-level JSON array is wrapped in an object so the converter has a named
                // root; "[1,2]" becomes "{DATA: [1,2]}".
                if (json.StartsWith("["))
                {
                    json = "{DATA: " + json + "}";
                }
                
                var wereAnyBlankReplacementsMade = false;
                // Empty JSON keys would give empty element names, so the mapper replaces them with
                // "_blank_" and records that a replacement was made.
                var xml = Json.JsonToXml(json, "DATA", (key) =>
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        wereAnyBlankReplacementsMade = true;
                        return "_blank_";
                    }
                    else
                    {
                        return key;
                    }
                });
                
                r.WriteRawXml(xml.OuterXml);
                return;
            }
            // In preview mode while integrated, the row limit is capped: a null or larger max_num
            // becomes the preview limit, and a smaller one is kept.
            if (this.HostServices.Environment.IsRunningIntegratedInSense &&  r.Environment == eEnvironment.TableEditor_PreviewRows)
            {
                i.max_num = (i.max_num.HasValue && i.max_num <= CONSTS.SENSE_PREVIEW_ROW_LIMIT) ? i.max_num : CONSTS.SENSE_PREVIEW_ROW_LIMIT;
			
			}
		 
            var conn1 = GetSugarCrmConn(i);
            // Authentication happens before the table check, so any other table name still
            // authenticates and then writes nothing.
            conn1.AuthIfNecessary(false);
            
            if (MODULES.Contains(r.TableName) || r.TableName == "CustomModule" || r.TableName == "CustomRequest")
            {
                // Built-in tables use their own name, CustomModule uses the entered module name,
                // and CustomRequest passes the request path through the same module-name argument.
                string moduleName = r.TableName;
                if (r.TableName == "CustomModule")
                {
                    moduleName = i.moduleName;
                } else if (r.TableName == "CustomRequest")
                {
                    moduleName = i.customRequest;
                }
                var count = 0;
                // Write handler - called for each chunk of rows as they arrive.
                Func<List<XmlNode>, bool> writeHandler = (nodes) =>
                {
                    // Each chunk becomes its own DataTable typed from the known-column map and is
                    // disposed as soon as it has been written.
                    using (var t = DataHelper.AutoConvertToDataTable(nodes))
                    {
                        DataHelper.SetKnownColumnTypes(t, ColumnNameToDataTypeInfo);
                        
                        r.Write(t);
					}
					
					
					// The running count resets to 0 once it reaches 1000, so progress cycles
					// within that scale; with chunks of 400 it reports 400, 800, then 1200 becomes
					// 0.
					count += nodes.Count;
					// Must report on progress to allow the user to cancel.
					if (count >= 1000)
					{
						count = 0;
					}
					r.Progress.Set(1000, count, count.ToString() + " items extracted.");
					// The handler returns the host's cancellation flag to ListModule after every
					// chunk, so the user can stop a long extraction.
					return r.Progress.Cancelled;
                };
                // Sorting, row limit, XPath and table name all go to ListModule, which calls the
                // handler once per chunk of nodes.
                conn1.ListModule(moduleName, writeHandler, i.orderBy, i.max_num, i.xPath, r.TableName);
            }
        }


        /// <summary>
        /// Only columns in the known-type map get extra fields; any other column returns null. For
        /// DateTime values shaped like YYYY-MM-DDThh:mm:ss, left(…,10) takes the date part and
        /// mid(…,12,8) skips the separator at position 11 to take the eight time characters, giving
        /// timestamp, date and time fields. Date columns get one date field taken from the whole
        /// value.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            
            if (ColumnNameToDataTypeInfo.ContainsKey(columnName))
            {
                var dt = ColumnNameToDataTypeInfo[columnName];
                if (dt.DataType == eDataType.DateTime)
                {
                    return new string[] { 
                    GetAdditionalFieldsHelper.Timestamp($"left({columnName}, 10) & ' ' & mid({columnName}, 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName), 
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName)

                    };
                }
                else if (dt.DataType == eDataType.Date)
                {
                    return new string[] { 
                    GetAdditionalFieldsHelper.Date($"{columnName}", "YYYY-MM-DD", qualifier, columnName)
                    
                    };
                }
            }
            return null;
        }
       
       
        
        public override IEnumerable<UsefulLink> GetAPIDocs() { return UsefulLink.Single("REST API v11 Docs", "https://support.sugarcrm.com/Documentation/Sugar_Developer/Sugar_Developer_Guide_9.3/Integration/Web_Services/REST_API/", ""); }

		public override APIConnectorInterfaces.Interfaces.Connector_Interfaces.IRequiredPermissions 
        GetRequiredPermissions()
        {
            // When a base URL is saved in the settings, it alone forms the permission list;
            // otherwise the base class decides.
            var u = Settings.GetSetting("baseUrl", "").ToString();
            if (!string.IsNullOrEmpty(u)) {
                return new SimpleRequiredPermissionsList(new string[] { u });

            }
            return base.GetRequiredPermissions();
        }
       
	    public override APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand GetPriceBand()
        {
            // Returns a fixed price band for this connector.
            return APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand.A;
        }
	    public override string LefAttributeName
        {
            get
            {
                // Fixed attribute value for this connector, independent of any request.
                return "SUGARCRM";
                
            }
        }

	    public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
			// No terms-of-use links are listed; callers get an empty sequence, not null.
			return Enumerable.Empty<UsefulLink>();
        }
    }
	
}
