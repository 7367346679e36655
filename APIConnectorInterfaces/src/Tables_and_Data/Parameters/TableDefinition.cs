using APIConnectorInterfaces.Exceptions;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters {
    /// <summary>
    /// Specifies definitions and settings used for a given API endpoint.
    /// </summary>
    [DebuggerDisplay("Name = {Name}, IsRaw = {IsRaw}")]
    public class TableDefinition {
        /// <summary>
        /// Specify that a new linked tables is to be added to the list.
        /// </summary>
        /// <param name="def"></param>
        public void AddLinkedTable(TableDefinition def) {
            //add the link            
            if (_linkedTables == null) {
                _linkedTables = new List<TableDefinition>();
            }
            _linkedTables.Add(def);
        }

        /// <summary>
        /// Created on first AddLinkedTable. LinkedTables never returns null.
        /// </summary>
        IList<TableDefinition> _linkedTables = null;
        /// <summary>
        /// List of linked names of supporting tables, if any
        /// </summary>
        public IEnumerable<TableDefinition> LinkedTables {
            get {
                if (_linkedTables == null) {
                    return Enumerable.Empty<TableDefinition>();
                }
                return _linkedTables;
            }
        }
        /// <summary>
        /// Created on first AddParameterSets. Readers treat null as "no sets".
        /// </summary>
        IList<ParameterSet> _parameterSets { get; set; }

        /// <summary>
        /// A code friendly name of the particular dataset / endpoint.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// A user friendly name of the dataset / endpoint.
        /// </summary>
        public string FriendlyName { get; private set; }
        /// <summary>
        /// Used in connectors which contain a dataset that lists the other datasets available for more complicated connectors.
        /// </summary>
        public bool DontShowInUIList { get; private set; }

        /// <summary>
        /// Additional notes related to this table to display to a user somewhere in the interface
        /// </summary>
        public string Notes { get; set; }
        /// <summary>
        /// A list of tags relevant to the specific table
        /// </summary>
        public IEnumerable<string> Tags {
            get {
                return _tags;
            }
        }
        /// <summary>
        /// An arbitrary object tagged onto this table
        /// </summary>
        public object TaggedObject { get; private set; }

        /// <summary>
        /// Whether the table should support batch operation
        /// </summary>
        public bool SupportBatchRequests { get; set; }

        /// <summary>
        /// Whether the table should support async operation
        /// </summary>
        public bool? SupportAsyncRequests { get; set; }

        /// <summary>
        /// Whether the given table is a raw table, rather than a normal data-set for the connector to base the output schema on.
        /// </summary>
        public bool IsRaw { get; private set; }
        /// <summary>
        /// Whether the given table is a "special" table which is used to test the connection configuration in the Saved Connections page. 
        /// </summary>
        public bool IsConnectionCheckTable { get; private set; }

        /// <summary>
        /// A dictionary of parameter-ids and alternate UI types to use in Sense's web interface.
        /// </summary>
        readonly IDictionary<string, string> senseParameterTypeOverides = new Dictionary<string, string>();

        /// <summary>
        /// Filled through AddSpecialTableRequirements. Duplicates are kept.
        /// </summary>
        public readonly IList<eSpecialTableRequirement> SpecialTableRequirements = new List<eSpecialTableRequirement>();

        /// <summary>
        /// Constructor for the connection Table Definition, to set the name of the table to be the same as the Friendly Name.
        /// </summary>
        /// <param name="name"></param>
        public TableDefinition(string name) : this(name, name) { }


        readonly IList<string> _tags = new List<string>();

        /// <summary>
        /// Default constructor sets name of table and turns off 'Get RAW' and 'Batch' capability by default. Also sets not being 
        /// the API connections table as well.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="friendlyName"></param>
        public TableDefinition(string name, string friendlyName) {
            Name = name;
            FriendlyName = friendlyName;
            SupportBatchRequests = false;
            // Null means the table takes the async setting from its connector. True and false
            // override it.
            SupportAsyncRequests = null; // ie inherit from connector
            IsRaw = false;
            DontShowInUIList = false;
            IsConnectionCheckTable = false;
        }

        /// <summary>
        /// Flattens all sets into parameter usages, in the order the sets were added. A parameter
        /// listed in two sets appears twice, and it is marked as required only when its own set is
        /// MustContain.
        /// </summary>
        public IEnumerable<ParameterUsage> Parameters {
            get {
                if (_parameterSets != null) {
                    foreach (var ps in _parameterSets) {
                        foreach (var p in ps.Parameters) {
                            yield return new ParameterUsage(p, ps is MustContain);
                        }
                    }
                }
                yield break;
            }
        }
        public IEnumerable<ParameterSet> ParameterSets {
            get {
                if (_parameterSets == null) {
                    return Enumerable.Empty<ParameterSet>();
                }
                return _parameterSets.AsEnumerable<ParameterSet>();
            }
        }

        /// <summary>
        /// Set this data set as being the 'table check' table, to be used during the 'Check Connection' in the 'API Connections' page
        /// </summary>
        public TableDefinition SetIsConnectionCheckTable() {
            this.IsConnectionCheckTable = true;
            return this;
        }

        /// <summary>
        /// Throws when the table was marked as the connection check only through the parameterless
        /// overload, because no validator is set in that case.
        /// </summary>
        public void ValidateConnectionCheckTable(DataTable dt) {
            if (_ValidateConnectionCheckTable == null) {
                throw new QwcException("No _ValidateConnectionCheckTable set.");
            }
            _ValidateConnectionCheckTable.Invoke(dt);
        }

        System.Action<DataTable> _ValidateConnectionCheckTable = null;

        /// <summary>
        /// Set this data set as being the 'table check' table, to be used during the 'Check Connection' in the 'API Connections' page
        /// </summary>
        /// <param name="validateConnectionResult"></param>
        public TableDefinition SetIsConnectionCheckTable(System.Action<DataTable> validateConnectionResult) {
            this._ValidateConnectionCheckTable = validateConnectionResult;
            return SetIsConnectionCheckTable();
        }

        /// <summary>
        /// Set this table for testing a connection. 
        /// </summary>
        /// <param name="colToCheckForSuccessStatus"></param>
        /// <param name="expectedStatusValue"></param>
        /// <param name="colContainingErrorMessage"></param>
        /// <returns></returns>
        public TableDefinition SetIsConnectionCheckTable(string colToCheckForSuccessStatus, string expectedStatusValue, string colContainingErrorMessage) {
            // Reads only the first row. An empty table throws there rather than raising
            // ConnectionException. Extra rows are ignored, unlike the object overload below.
            var act = new System.Action<DataTable>(dt => {
                if (dt.Rows[0][colToCheckForSuccessStatus].ToString() != expectedStatusValue) {
                    throw new ConnectionException(dt.Rows[0][colContainingErrorMessage].ToString());
                }
            });
            return SetIsConnectionCheckTable(act);
        }

        /// <summary>
        /// Requires exactly one row, then compares by string form. For example, an expected value
        /// of 1 matches a cell holding "1".
        /// </summary>
        public TableDefinition SetIsConnectionCheckTable(string colToCheckForSuccessStatus, object expectedStatusValue, string colContainingErrorMessage) {
            var act = new System.Action<DataTable>(dt => {
                if(dt.Rows.Count != 1) {
                    throw new ConnectionException($"Result table should contain single row but contains {dt.Rows.Count} rows.");
                }
                if (dt.Rows[0][colToCheckForSuccessStatus].ToString() != expectedStatusValue.ToString()) {
                    throw new ConnectionException(dt.Rows[0][colContainingErrorMessage].ToString());
                }
            });
            return SetIsConnectionCheckTable(act);
        }

        /// <summary>
        /// Set the object
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public TableDefinition SetTaggedObject(object o) {
            this.TaggedObject = o;
            return this;
        }

        /// <summary>
        /// Sets this data-set not to show up in the list of available datasets in the user interface.
        /// </summary>
        /// <returns></returns>
        public TableDefinition SetDontShowInUIList() {
            this.DontShowInUIList = true; return this;
        }

        /// <summary>
        /// The schema of the table
        /// </summary>
        public TableSchema Schema { get; private set; }

        /// <summary>
        /// Gets the selectors, if any.
        /// </summary>
        public IEnumerable<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> Selectors { get; private set; }

        /// <summary>
        /// Sets the schema based on a set of selectors
        /// </summary>
        /// <param name="sels"></param>
        /// <param name="errorMode"></param>
        /// <returns></returns>
        public TableDefinition SetSchemaColumnsFixed(IEnumerable<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> sels, eSchemaErrorMode errorMode = eSchemaErrorMode.Exception) {
            return SetSchema(sels, errorMode, eSchemaColumnMode.ColumnsFixed);
        }

        /// <summary>
        /// Sets the schema based on a set of selectors
        /// </summary>
        /// <param name="sels"></param>
        /// <param name="errorMode"></param>
        /// <returns></returns>
        public TableDefinition SetSchema(IEnumerable<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> sels, eSchemaErrorMode errorMode = eSchemaErrorMode.Exception, eSchemaColumnMode colMode = eSchemaColumnMode.ColumnsFixed) {
            // Selectors are stored before the schema is set, so they remain set even if SetSchema
            // then throws for a raw table.
            this.Selectors = sels;
            // Deferred select: the columns are built each time Schema.Columns is enumerated.
            IEnumerable<TableColumn> tableCols = sels.Select(a => new TableColumn(a.Name, a.Type));
            return SetSchema(tableCols, errorMode, colMode);
        }

        /// <summary>
        /// Sets the schema based on set of string column-names
        /// </summary>
        /// <param name="colNames"></param>
        /// <param name="errorMode"></param>
        /// <returns></returns>
        public TableDefinition SetSchema(IEnumerable<string> colNames, eSchemaErrorMode errorMode = eSchemaErrorMode.Exception, eSchemaColumnMode colMode = eSchemaColumnMode.ColumnsFixed) {
            IEnumerable<TableColumn> tableCols = colNames.Select(a => new TableColumn(a, null));
            return SetSchema(tableCols, errorMode, colMode);
        }

        /// <summary>
        /// Sets the schema from column names with a column mode, keeping the default error mode.
        /// </summary>
        public TableDefinition SetSchema(IEnumerable<string> colNames, eSchemaColumnMode colMode) {
            return SetSchema(colNames, eSchemaErrorMode.Exception, colMode);
        }

        /// <summary>
        /// Sets the schema directly as a list of table-columns.
        /// </summary>
        /// <param name="tableCols"></param>
        /// <param name="errorMode"></param>
        /// <returns></returns>
        public TableDefinition SetSchema(IEnumerable<TableColumn> tableCols, eSchemaErrorMode errorMode = eSchemaErrorMode.Exception, eSchemaColumnMode colMode = eSchemaColumnMode.ColumnsFixed) {
            TableSchema ts = new TableSchema();
            ts.Columns = tableCols;
            ts.ErrorMode = errorMode;
            ts.ColumnMode = colMode;
            return SetSchema(ts);
        }

        /// <summary>
        /// Sets a schema, using a TableSchema object.
        /// </summary>
        /// <param name="schema"></param>
        /// <returns></returns>
        public TableDefinition SetSchema(TableSchema schema) {
            // Raw and schema exclude each other. Whichever is set second throws, in either order.
            if (IsRaw) { throw  new QwcException("A schema is being set for a table which is configured as Raw (" + Name + ") which is not expected."); }
            this.Schema = schema;
            return this;
        }

        /// <summary>
        /// Sets schemaless mode
        /// </summary>
        /// <param name="errorMode"></param>
        /// <returns></returns>
        public TableDefinition SetSchemaless(eSchemaErrorMode errorMode = eSchemaErrorMode.Exception) {
            // Schemaless does not check IsRaw, unlike SetSchema. It replaces any earlier schema.
            this.Schema = new TableSchema();
            Schema.ErrorMode = errorMode;
            Schema.ColumnMode = eSchemaColumnMode.ColumnsDependOnInputParameters;
            return this;
        }

        public TableDefinition AddSpecialTableRequirements(params eSpecialTableRequirement[] req) {
            foreach (var r in req) {
                SpecialTableRequirements.Add(r);
            }
            return this;
        }

        public TableDefinition AtMostOneOf(params ParameterBase[] requiredParams) {
            this.AddParameterSets(ParameterSetCreator.AtMostOneOf(requiredParams));
            return this;
        }

        public TableDefinition AtLeastOneOf(params ParameterBase[] requiredParams) {
            this.AddParameterSets(ParameterSetCreator.AtLeastOneOf(requiredParams));
            return this;
        }

        public enum eParameterGroupMode {
            Required,
            Optional,
            AtleastOneOf
        }

        /// <summary>
        /// Only three group modes are offered here. The other group kinds have their own methods.
        /// </summary>
        public TableDefinition As(eParameterGroupMode groupMode, params ParameterBase[] requiredParams) {
            switch (groupMode) {
                case eParameterGroupMode.AtleastOneOf:
                    return AtLeastOneOf(requiredParams);
                case eParameterGroupMode.Optional:
                    return this.AddParameterSets(ParameterSetCreator.Optional(requiredParams));
                case eParameterGroupMode.Required:
                    return this.AddParameterSets(ParameterSetCreator.Required(requiredParams));
                default:
                    throw new QwcException("TableDefinition.As requested with unsupported eParameterGroupMode '" + groupMode.ToString());
            }
        }
            
        public TableDefinition AsExactlyOneOf(params ParameterBase[] requiredParams) {
            this.AddParameterSets(ParameterSetCreator.ExactlyOneOf(requiredParams));
            return this;
        }

        public TableDefinition AsOptional(params ParameterBase[] requiredParams) {
            this.AddParameterSets(ParameterSetCreator.Optional(requiredParams));
            return this;
        }

        /// <summary>
        /// When the condition is false the table is left unchanged, which keeps fluent chains
        /// unbroken.
        /// </summary>
        public TableDefinition AsOptionalIf(bool condition, params ParameterBase[] requiredParams) {
            if (condition) {
                this.AddParameterSets(ParameterSetCreator.Optional(requiredParams));
            }
            return this;
        }

        public TableDefinition AsRequired(params ParameterBase[] requiredParams) {
            this.AddParameterSets(ParameterSetCreator.Required(requiredParams));
            return this;
        }

        public TableDefinition AsRequiredIf(bool condition, params ParameterBase[] requiredParams) {
            if (condition) {
                this.AddParameterSets(ParameterSetCreator.Required(requiredParams));
            }
            return this;
        }

        public TableDefinition SetSenseParameterTypeOverride(string parameterId, string uiTypeForSenseIntegration) {
            // A repeated id overwrites the earlier override.
            this.senseParameterTypeOverides[parameterId] = uiTypeForSenseIntegration;
            return this;
        }

        /// <summary>
        /// Set additional parameters for this table.
        /// </summary>
        /// <param name="parameterSets"></param>
        /// <returns></returns>
        public TableDefinition AddParameterSets(params ParameterSet[] parameterSets) {
            if (_parameterSets == null) {
                this._parameterSets = new List<ParameterSet>();
            }
            foreach (var ps in parameterSets) {
                _parameterSets.Add(ps);
            }
            return this;
        }

        public enum eRawDataType {
            Xml,
            Csv,
            Tsv,
            BinaryFile,
            Text,
            /// JSON document.
            JSON = 5,
            /// Raw content whose content type is given with each response.
            CustomContentType = 6,
            XML = Xml,
            RawXml = Xml,
            CSV = Csv,
            CsvText = Csv,
            TSV = Tsv,
            Binary = BinaryFile,
            BINARY = BinaryFile,
            FileType_Binary = BinaryFile,
            OctetStream = BinaryFile,
            STREAMED_BINARY_CONTENT = BinaryFile,
            Image = BinaryFile,
            TEXT = Text,
            PlainText = Text,
            RawTextAsSingleColumn = Text
        }

        public TableDefinition SetIsRaw(eRawDataType dataType) {
            return SetIsRaw(new[] { dataType });
        }

        /// <summary>
        /// Gets the raw data types associated with a table, if any.  Will be null if table isn't raw.
        /// </summary>
        public List<TableDefinition.eRawDataType> RawDataTypes { get; private set; }

        /// <summary>
        /// Sets whether the table is raw, and tells the user interface how to deal with the raw data downloaded from the API.
        /// </summary>
        /// <param name="possibleDataTypes"></param>
        /// <returns></returns>
        public TableDefinition SetIsRaw(params eRawDataType[] possibleDataTypes) {
            // Checked before IsRaw is set, so a failing call leaves the table unchanged.
            if (this.Schema != null) {
                throw new QwcException("A schema is set for a table which is being configured as Raw (" + Name + ") which is not expected.");
            }
            this.IsRaw = true;
            this.RawDataTypes = possibleDataTypes.ToList();
            return this;
        }

        /// <summary>
        /// Sets this data-set to forbid async requests.
        /// </summary>
        /// <returns></returns>
        public TableDefinition SetForbidsAsyncRequests() {
            this.SupportAsyncRequests = false;
            return this;
        }

        public TableDefinition SetSupportAsyncRequests() {
            this.SupportAsyncRequests = true;
            return this;
        }

        public TableDefinition SetSupportBatchRequests() {
            this.SupportBatchRequests = true;
            return this;
        }

        public TableDefinition SetNotes(string notes) {
            this.Notes = notes;
            return this;
        }

        /// <summary>
        /// Duplicate tags are skipped, and the first-seen order is kept.
        /// </summary>
        public TableDefinition SetTags(params string[] tags) {
            foreach (string tag in tags) {
                if (!_tags.Contains(tag)) {
                    _tags.Add(tag);
                }
            }
            return this;
        }
    }

}
