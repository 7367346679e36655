using System;
using System.Globalization;
using System.Net;

namespace APIConnectorInterfaces.Tables_and_Data.Rendering
{
    /// <summary>
    /// Cell-to-text and URL checks shared by the renderers.
    /// </summary>
    internal static class RenderingText
    {
        /// <summary>
        /// Null and DBNull give "".
        /// </summary>
        internal static string ToText(object cellValue)
        {
            if (cellValue == null || cellValue is DBNull)
            {
                return "";
            }
            return Convert.ToString(cellValue, CultureInfo.InvariantCulture) ?? "";
        }

        internal static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// True for an absolute http or https URL, so javascript: and data: values never become
        /// links or image sources.
        /// </summary>
        internal static bool IsWebUrl(string text, out Uri uri)
        {
            return Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
