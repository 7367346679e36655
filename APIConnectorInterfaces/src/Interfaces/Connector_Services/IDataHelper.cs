/*
 * Builds and reshapes DataTables for connectors. It makes empty tables from column names or
 * selectors, and converts JSON to DataTable or XML. It turns XML nodes into tables through
 * selectors, automatic conversion or flattening, and offers column removal, bulk value setting and
 * string helpers.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IDataHelper
    {
        DataTable CreateEmptyDataTable(params string[] colNames);

        void SetKnownColumnTypes(DataTable dt, Dictionary<string, DataTypeInfo> columnNameToDataTypeInfo);

        DataTable CreateDataTable(IEnumerable<Selector> selectors, bool addDefaultRow = false);

        /// <summary>
        /// The optional patcher maps each JSON key, which lets callers rewrite keys before
        /// conversion.
        /// </summary>
        DataTable ConvertJsonToDataTable(string json, string xPathOfTable, Func<string, string> troublesomeJSONKeyPatcher = null);

        DataTable ConvertJsonToDataTable(string json, Func<string, string> troublesomeJSONKeyPatcher = null);

        /// <summary>
        /// The root element name defaults to DATA in both JSON-to-XML methods.
        /// </summary>
        XmlDocument ConvertJsonToXml(string json, Func<string, string> troublesomeJSONKeyPatcher = null, string xmlElement = "DATA");

        XmlDocument ConvertJsonToXmlV2(string json, string xmlElement = "DATA");

        DataTable ConvertXmlDocToDataTable(XmlDocument doc);

        DataTable ConvertToDataTable(IEnumerable<XmlNode> nodes, IEnumerable<Selector> selectors, XmlNamespaceManager xmlNamespaceManager = null);

        DataTable AutoConvertToDataTable(IEnumerable<XmlNode> nodes, IEnumerable<Selector> selectors = null);

        DataTable FlattenToDataTable(IEnumerable<XmlNode> list);

        void RemoveColumns(DataTable dt, params string[] colNames);

        void SetAllRowValues(DataTable dt, string columnName, object columnValue);

        string EncodeJsString(string input);

        string ConvertToJsonObject(string json, string jsonProp);
    }
}
