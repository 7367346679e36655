/*
 * Optional connector capability that returns extra field strings for a table, a column and a
 * qualifier.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IAddAdditionalScriptBasedFields : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        string[] GetAdditionalFields(string tableName, string columnName, string qualifier);
    }
}
