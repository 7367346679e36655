using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    /// <summary>
    /// Core connector contract; Initialise must run before any table call.
    /// </summary>
    public interface IAPIConnector : 
        IAPIConnectorMetaData, 
        IPriceBand, 
        IAmAnInterfaceWhichCanBeAppliedToAConnector,
        ILefMetadata
    {
        void Initialise(IAPIConnectorServices host);

        TableSet GetTableSet();

        // This function is called when the user selects a table in Garvovex SENSE and also when the Retrieve button is clicked multiple times in the UI.
        // This function is not called when the table is actually retrieved so it should not contain any code to validate the what appears in the textboxes,
        // just code to set up the UI fields and select a table.
        void OnValidateTable(RequestPackage rp);

        /// <summary>
        /// Called for the actual retrieval, which is where input validation belongs.
        /// </summary>
        void OnRequestTable(RequestPackage rp);
    }
}
