namespace APIConnectorInterfaces.Tables_and_Data.Rendering
{
    /// <summary>
    /// Cuts text longer than the limit and ends it with an ellipsis; the full text is in the tooltip.
    /// </summary>
    public class TruncateLongTextRenderer : IDataColumnRenderer
    {
        public static readonly TruncateLongTextRenderer Global_Max100 = new TruncateLongTextRenderer(100);

        public static readonly TruncateLongTextRenderer Global_Max200 = new TruncateLongTextRenderer(200);

        private readonly int _maxLength;

        private TruncateLongTextRenderer(int maxLength)
        {
            _maxLength = maxLength;
        }

        public bool MayCreateSensitiveContent => false;

        public string CreateHtml(object cellValue)
        {
            string text = RenderingText.ToText(cellValue);
            if (text.Length <= _maxLength)
            {
                return RenderingText.Encode(text);
            }
            int cut = _maxLength;
            // Do not split a surrogate pair.
            if (char.IsHighSurrogate(text[cut - 1]))
            {
                cut--;
            }
            return "<span title=\"" + RenderingText.Encode(text) + "\">" + RenderingText.Encode(text.Substring(0, cut)) + "&hellip;</span>";
        }
    }
}
