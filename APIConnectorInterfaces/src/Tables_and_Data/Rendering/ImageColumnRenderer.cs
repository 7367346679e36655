namespace APIConnectorInterfaces.Tables_and_Data.Rendering
{
    /// <summary>
    /// Shows an http(s) URL as the image it points to; other values as plain text. The image is
    /// fetched from its host when shown, so the output counts as sensitive content.
    /// </summary>
    public class ImageColumnRenderer : IDataColumnRenderer
    {
        /// <summary>
        /// Shows the image at its own size.
        /// </summary>
        public static readonly ImageColumnRenderer Global = new ImageColumnRenderer(null);

        /// <summary>
        /// Fits the image within 50 x 50 pixels.
        /// </summary>
        public static readonly ImageColumnRenderer Global_50 = new ImageColumnRenderer(50);

        private readonly int? _maxPixels;

        private ImageColumnRenderer(int? maxPixels)
        {
            _maxPixels = maxPixels;
        }

        public bool MayCreateSensitiveContent => true;

        public string CreateHtml(object cellValue)
        {
            string text = RenderingText.ToText(cellValue);
            System.Uri uri;
            if (!RenderingText.IsWebUrl(text, out uri))
            {
                return RenderingText.Encode(text);
            }
            string style = _maxPixels.HasValue
                ? " style=\"max-width:" + _maxPixels.Value + "px;max-height:" + _maxPixels.Value + "px\""
                : "";
            return "<img src=\"" + RenderingText.Encode(uri.AbsoluteUri) + "\" alt=\"" + RenderingText.Encode(text) + "\"" + style + " />";
        }
    }
}
