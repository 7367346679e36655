namespace APIConnectorInterfaces.Tables_and_Data.Rendering
{
    /// <summary>
    /// Shows an http(s) URL as a link that opens in a new window; other values as plain text.
    /// </summary>
    public class LinkColumnRenderer : IDataColumnRenderer
    {
        public static readonly LinkColumnRenderer Global = new LinkColumnRenderer();

        public bool MayCreateSensitiveContent => false;

        public string CreateHtml(object cellValue)
        {
            string text = RenderingText.ToText(cellValue);
            System.Uri uri;
            if (!RenderingText.IsWebUrl(text, out uri))
            {
                return RenderingText.Encode(text);
            }
            return "<a href=\"" + RenderingText.Encode(uri.AbsoluteUri) + "\" target=\"_blank\" rel=\"noopener noreferrer\">"
                + RenderingText.Encode(text) + "</a>";
        }
    }
}
