using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// What every connector derives from: it keeps the services the host hands over, builds the
    /// table set once, and passes requests on to the connector's onRequestTable.
    /// </summary>
    public abstract class APIConnectorBase : IAPIConnector, IProvideAPIInfo, IUsefulLinksForUI, IGetRequiredPermissions,
        IAddAdditionalScriptBasedFields, IRequireACache, IAdditionalTableConfig
    {
        public const string OTHER_DATA_TABLE = "OtherData";

        private readonly object _initialiseLock = new object();
        private bool _otherDataTableAdded;

        protected TableSet tableSet;

        public abstract string Name { get; }
        public abstract string HelpUrl { get; }
        public abstract ePriceBand GetPriceBand();
        protected abstract void onRequestTable(RequestPackage r);

        /// <summary>
        /// Defines the connector's tables and parameters; called once, after the services are set.
        /// </summary>
        protected virtual void PopulateTableSet(TableSet ts) { }

        /// <summary>
        /// Runs on a table's query string before it is stored.
        /// </summary>
        protected virtual void TweakQueryStringParameters(string tableName, NameValueCollection queryParams) { }

        /// <summary>
        /// Whether an "OtherData" table, telling the user how to ask for more data, is added when
        /// the connector defines none.
        /// </summary>
        public virtual bool AutomaticallyAddOtherDataTable() => true;

        public virtual string Description => Name;
        public virtual string ConnectorId => GetType().Name;
        public virtual Version Version => GetType().Assembly.GetName().Version;
        public virtual string ChangeLog => null;
        public virtual IEnumerable<string> Tags => Enumerable.Empty<string>();
        public virtual string LefAttributeName => ConnectorId;
        public virtual string APIVersion => null;
        public virtual DateTime? DeprecationDate => null;
        public virtual DateTime? SunsetDate => null;
        public virtual bool NeedCache => false;
        public virtual object GetCacheUsageDescription() => null;

        public virtual string GetRSSFeedForAPI() => null;
        public virtual IEnumerable<UsefulLink> GetAPIDocs() => Enumerable.Empty<UsefulLink>();
        public virtual IEnumerable<UsefulLink> GetAPIChangeLog() => Enumerable.Empty<UsefulLink>();
        public virtual IEnumerable<UsefulLink> GetAPIStatusPage() => Enumerable.Empty<UsefulLink>();
        public virtual IEnumerable<UsefulLink> GetDemoApps() => Enumerable.Empty<UsefulLink>();
        public virtual IEnumerable<UsefulLink> GetAPITermsOfUse() => Enumerable.Empty<UsefulLink>();
        public virtual IEnumerable<UsefulLink> GetRevokeAccessUrlList() => Enumerable.Empty<UsefulLink>();
        public virtual IRequiredPermissions GetRequiredPermissions() => null;

        /// <summary>
        /// Extra load-script fields for a column; null means none.
        /// </summary>
        public virtual string[] GetAdditionalFields(string tableName, string columnName, string qualifier) => null;

        public IAPIConnectorServices HostServices { get; private set; }
        public IDataHelper DataHelper => HostServices.DataHelper;
        public ILogger Logger => HostServices.Logger;
        public ICache Cache => HostServices.Cache;
        public ISettingsStorer Settings => HostServices.Settings;
        public IEncryptor ParamEncryptor => HostServices.ParamEncryptor;
        public IInMemoryStore ConnectorAndUserScopedInMemoryStore => HostServices.ConnectorAndUserScopedInMemoryStore;

        /// <summary>
        /// Keeps the services and builds the table set the first time; every parameter gets the
        /// settings and encryptor and is initialised once.
        /// </summary>
        public void Initialise(IAPIConnectorServices host)
        {
            lock (_initialiseLock)
            {
                HostServices = host;
                if (tableSet != null)
                    return;
                var fileSystemAccess = host.Environment?.FileSystemAccess ?? FileSystemAccess.NONE;
                var ts = new TableSet { ParamEncryptor = host.ParamEncryptor, FileSystemAccess = fileSystemAccess };
                // Connectors fill the set through the tableSet field as well as the argument, so
                // the field is set first; a failure leaves it unset for the next attempt.
                tableSet = ts;
                try
                {
                    PopulateTableSet(ts);
                    if (AutomaticallyAddOtherDataTable() && ts.FindInTopLevelOrLinked(OTHER_DATA_TABLE) == null)
                    {
                        ts.AddTableDefinition(OTHER_DATA_TABLE).SetNotes(GetContactUsMessage());
                        _otherDataTableAdded = true;
                    }
                    foreach (var parameter in ts.GetAllParameters())
                    {
                        parameter.Settings = host.Settings;
                        parameter.ParamEncryptor = host.ParamEncryptor;
                        parameter.Initialise(fileSystemAccess);
                    }
                }
                catch
                {
                    tableSet = null;
                    throw;
                }
            }
        }

        public TableSet GetTableSet() => tableSet;

        /// <summary>
        /// The saved parameter values a table's load URL carries: each simple parameter that is
        /// included in URLs (leaving out defaults where its mode says so) and the OAuth tokens
        /// where the user asked for them, then the connector's own changes.
        /// </summary>
        public NameValueCollection GetQueryStringParameters(string tableName)
        {
            var queryParams = new NameValueCollection();
            var table = tableSet?.FindInTopLevelOrLinked(tableName);
            if (table == null)
                return queryParams;
            foreach (var parameter in table.Parameters.Select(u => u.Parameter).Distinct())
            {
                if (parameter is ParameterOAuth oAuthParameter)
                {
                    oAuthParameter.AddParametersToUrl(queryParams);
                    continue;
                }
                var simple = parameter as ParameterSimple;
                if (simple == null || simple.AdditionalUrlParameterMode == eIncludeInAdditionalUrlParametersMode.DontInclude)
                    continue;
                var value = Settings.GetSetting(simple.SettingsFileKey, simple.DefaultValue)?.ToString();
                if (string.IsNullOrEmpty(value)
                    || (simple.AdditionalUrlParameterMode == eIncludeInAdditionalUrlParametersMode.OnlyIncludeIfNotDefault && value == simple.DefaultValue))
                    continue;
                queryParams[simple.Key] = value;
            }
            TweakQueryStringParameters(tableName, queryParams);
            return queryParams;
        }

        /// <summary>
        /// Called when a table is picked in the UI; validates nothing.
        /// </summary>
        public virtual void OnValidateTable(RequestPackage rp) { }

        public void OnRequestTable(RequestPackage rp)
        {
            if (_otherDataTableAdded && rp.TableName == OTHER_DATA_TABLE)
            {
                var dt = new DataTable();
                dt.Columns.Add("Message");
                dt.Rows.Add(GetContactUsMessage());
                rp.WriteSingle(dt);
                return;
            }
            onRequestTable(rp);
        }

        public void TrackAPICall(DateTime start, TrackingInfo trackingInfo)
        {
            HostServices.APICallTracker?.TrackAPICall(start, trackingInfo);
        }

        /// <summary>
        /// Runs the call, which returns nothing, and records it, also when it fails.
        /// </summary>
        public void TrackAPICall(Action call, TrackingInfo trackingInfo)
        {
            TrackAPICall<object>(() => { call(); return null; }, trackingInfo);
        }

        /// <summary>
        /// Runs the call and records it, also when it fails.
        /// </summary>
        public T TrackAPICall<T>(Func<T> call, TrackingInfo trackingInfo)
        {
            var start = DateTime.Now;
            try
            {
                return call();
            }
            finally
            {
                TrackAPICall(start, trackingInfo);
            }
        }

        /// <summary>
        /// One throttler per key for the whole connector, spacing calls at least ms apart.
        /// </summary>
        protected ICallThrottler GetCallThrottler(string key, int minimumMilliSecondsBetweenRequests)
        {
            return HostServices.ConnectorWideInMemoryStore.Get(key, () =>
                new CallThrottler(minimumMilliSecondsBetweenRequests, HostServices.GetConnectorScopedSerializationServiceCreator(key), key));
        }

        /// <summary>
        /// "helpid:Topic" becomes the address of that help topic.
        /// </summary>
        public static string ConvertHelpIdToURL(string helpId)
        {
            const string prefix = "helpid:";
            string topic = helpId != null && helpId.StartsWith(prefix) ? helpId.Substring(prefix.Length) : helpId;
            return CONSTS.ProductHelpUrl + "/" + Helpers.Web.UrlEncode(topic);
        }

        public string buildLink(string url, string text, bool newWindow = true)
        {
            return "<a href=\"" + Helpers.Web.HtmlEncode(url) + "\"" + (newWindow ? " target=\"_blank\"" : "") + ">" + Helpers.Web.HtmlEncode(text) + "</a>";
        }

        public string GetContactUsMessage()
        {
            return "Please contact us (" + CONSTS.SupportLink + ") if there is other data you would like " + Name + " to be able to access.";
        }

        /// <summary>
        /// The entry a dropdown shows when it can't be filled because no credentials are set yet.
        /// </summary>
        protected PossibleParameterValue GetMissingCredentialsDropdown()
        {
            return new PossibleParameterValue("", "Please authenticate first to see the values in this list");
        }

        /// <summary>
        /// In a preview inside Sense, caps the value at the preview row limit.
        /// </summary>
        protected int? GetMinIfRunningInSensePreview(eEnvironment environment, int? value)
        {
            if (environment != eEnvironment.Preview || !HostServices.Environment.IsRunningIntegratedInSense)
                return value;
            return value.HasValue ? Math.Min(value.Value, CONSTS.SENSE_PREVIEW_ROW_LIMIT) : CONSTS.SENSE_PREVIEW_ROW_LIMIT;
        }

        /// <summary>
        /// Writes the one-row table of a connection-check table: authenticated true when the test
        /// returns null; false with the returned message, or the exception's, otherwise.
        /// </summary>
        protected void WriteStandardAuthTable(RequestPackage r, Func<object> test)
        {
            var dt = new DataTable();
            dt.Columns.Add("authenticated");
            dt.Columns.Add("error_message");
            try
            {
                object error = test();
                if (error == null)
                    dt.Rows.Add("true", "");
                else
                    dt.Rows.Add("false", error.ToString());
            }
            catch (Exception ex)
            {
                Logger?.Warn(this, ex, "Connection check failed for " + r.TableName);
                dt.Rows.Add("false", ex.Message);
            }
            r.WriteSingle(dt);
        }
    }
}
