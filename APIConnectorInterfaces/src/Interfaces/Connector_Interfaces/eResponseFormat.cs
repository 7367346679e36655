/*
 * Formats are numbered 0 to 6. csv is an alias of CommaSeparatedFile (1), and rawBinary is an
 * alias of Raw (6).
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public enum eResponseFormat
    {
        TabSeparatedFile,
        CommaSeparatedFile,
        HtmlTable,
        QvxFile,
        Xml,
        Json,
        Raw,
        csv = CommaSeparatedFile,
        rawBinary = Raw
    }
}
