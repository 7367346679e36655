/*
 * NotSet is 0, so a default eScriptMode is NotSet.
 */
namespace APIConnectorInterfaces.Tables_and_Data
{
    public enum eScriptMode
    {
        NotSet,
        Development,
        Production
    }
}
