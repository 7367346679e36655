using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces.Tables_and_Data.Parameters
{
    /// <summary>
    /// The tables a connector offers, with their parameters.
    /// </summary>
    public class TableSet
    {
        private readonly List<TableDefinition> _tables = new List<TableDefinition>();
        private readonly object _lock = new object();

        /// <summary>
        /// Used to decrypt secret parameter values while validating a request.
        /// </summary>
        public IEncryptor ParamEncryptor { get; set; }

        public FileSystemAccess FileSystemAccess { get; set; } = FileSystemAccess.NONE;

        public IEnumerable<TableDefinition> Tables => _tables;

        public TableDefinition AddTableDefinition(string name) => AddTableDefinition(new TableDefinition(name));

        public TableDefinition AddTableDefinition(string name, string friendlyName) => AddTableDefinition(new TableDefinition(name, friendlyName));

        public TableDefinition AddTableDefinition(TableDefinition table)
        {
            if (_tables.Any(t => t.Name == table.Name))
                throw new QwcException("The table " + table.Name + " is defined twice.");
            _tables.Add(table);
            return table;
        }

        /// <summary>
        /// Every top-level table followed by the tables linked from it, each once.
        /// </summary>
        public IEnumerable<TableDefinition> TablesAndLinkedTables
        {
            get
            {
                var seen = new HashSet<TableDefinition>();
                var pending = new Queue<TableDefinition>(_tables);
                while (pending.Count > 0)
                {
                    var table = pending.Dequeue();
                    if (!seen.Add(table))
                        continue;
                    yield return table;
                    foreach (var linked in table.LinkedTables)
                        pending.Enqueue(linked);
                }
            }
        }

        /// <summary>
        /// Null when no top-level or linked table has that name.
        /// </summary>
        public TableDefinition FindInTopLevelOrLinked(string name) => TablesAndLinkedTables.FirstOrDefault(t => t.Name == name);

        public IEnumerable<ParameterOnTable> GetAllParametersOnTable()
        {
            return TablesAndLinkedTables.SelectMany(t => t.Parameters.Select(u => new ParameterOnTable(t, u.Parameter, u.Mandatory)));
        }

        /// <summary>
        /// Each parameter once, however many tables use it.
        /// </summary>
        public IEnumerable<ParameterBase> GetAllParameters() => GetAllParametersOnTable().Select(p => p.Parameter).Distinct();

        public bool ContainsTableAndParameter(string tableName, ParameterBase parameter)
        {
            var table = FindInTopLevelOrLinked(tableName);
            return table != null && table.Parameters.Any(u => u.Parameter == parameter);
        }

        /// <summary>
        /// Validates and updates every parameter of the requested table under a lock, then runs
        /// copyValues under the same lock so the connector copies one request's values. All
        /// invalid parameters are reported together. A table that isn't defined has no parameters
        /// to check, so the connector gets to refuse it.
        /// </summary>
        public void ValidateAndUpdateParameterCurrentValuesThreadSafe(RequestPackage requestPackage, Action copyValues)
        {
            lock (_lock)
            {
                var table = FindInTopLevelOrLinked(requestPackage.TableName);
                var errors = new List<APIConnectorInvalidParameterException>();
                if (table != null)
                    foreach (var parameterSet in table.ParameterSets)
                        parameterSet.ValidateAndUpdateCurrentValues(requestPackage, ParamEncryptor, FileSystemAccess, true, errors);
                if (errors.Count == 1)
                    throw errors[0];
                if (errors.Count > 1)
                    throw new APIConnectorInvalidParameterException(string.Join(Environment.NewLine, errors.Select(e => e.Message)),
                        string.Join(Environment.NewLine, errors.Select(e => e.UserMessage ?? e.Message)), string.Join(",", errors.Select(e => e.ParameterKey)), this);
                copyValues();
            }
        }
    }

    /// <summary>
    /// A parameter as one table uses it.
    /// </summary>
    public class ParameterOnTable
    {
        public TableDefinition Table { get; }
        public ParameterBase Parameter { get; }
        public bool Mandatory { get; }

        public ParameterOnTable(TableDefinition table, ParameterBase parameter, bool mandatory)
        {
            Table = table;
            Parameter = parameter;
            Mandatory = mandatory;
        }
    }
}
