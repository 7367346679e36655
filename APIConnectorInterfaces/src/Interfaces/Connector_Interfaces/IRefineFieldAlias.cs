/*
 * Connector capability that maps a table's column name to an alias.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IRefineFieldAlias : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        string GetAlias(string tableName, string columnName);
    }
}
