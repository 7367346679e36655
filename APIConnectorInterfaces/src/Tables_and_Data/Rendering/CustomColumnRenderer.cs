using System;

namespace APIConnectorInterfaces.Tables_and_Data.Rendering
{
    /// <summary>
    /// Builds the HTML with a caller's function. The function gets the cell text already
    /// HTML-encoded, so it can wrap it in markup as it is.
    /// </summary>
    public class CustomColumnRenderer : IDataColumnRenderer
    {
        private readonly Func<string, string> _html;

        public CustomColumnRenderer(Func<string, string> html, bool mayCreateSensitiveContent)
        {
            _html = html ?? throw new ArgumentNullException(nameof(html));
            MayCreateSensitiveContent = mayCreateSensitiveContent;
        }

        public bool MayCreateSensitiveContent { get; }

        public string CreateHtml(object cellValue)
        {
            return _html(RenderingText.Encode(RenderingText.ToText(cellValue)));
        }
    }
}
