/*
 * Renders a cell value as HTML and flags whether the output may be sensitive.
 */
namespace APIConnectorInterfaces.Tables_and_Data.Rendering
{
    public interface IDataColumnRenderer
    {
        string CreateHtml(object cellValue);

        bool MayCreateSensitiveContent { get; }
    }
}
