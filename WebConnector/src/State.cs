/*
 * Holds the settings for one request, which makeHTTPRequest builds and the ConfigureRequest
 * handler applies. The two fluent setters turn delimited text into header lines and cookies.
 */
using System.Collections.Generic;
using System.Linq;

namespace WebConnector
{
    internal class State
    {
        internal readonly List<string> headers = new List<string>();
        internal readonly List<System.Net.Cookie> cookies = new List<System.Net.Cookie>();
        internal string userAgent;
        internal string contentType;
        internal string userName;
        internal string pwd;
        internal string accept;
        internal string url;
        internal int? timeout;

        /// <summary>
        /// Splits on commas, then splits each entry on its first '=' only, so "a=1,b=x=y" yields
        /// a=1 and b=x=y. Entries without '=' are dropped. Empty input leaves the existing cookies
        /// untouched.
        /// </summary>
        internal State SetCookies(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return this;

            var cookies = csv.Split(',');
            this.cookies.Clear();
            cookies.ToList().ForEach(x =>
            {
                if (!string.IsNullOrEmpty(x))
                {
                    var pieces = x.Trim().Split(new[] { '=' }, 2);
                    if (pieces.Length == 2) this.cookies.Add(new System.Net.Cookie(pieces[0], pieces[1]));
                }
            });
            return this;
        }

        /// <summary>
        /// Splits on the whole sep string, not on single characters, then trims each part and keeps
        /// it as a raw header line.
        /// </summary>
        internal State SetHeaders(string csv, string sep)
        {
            if (string.IsNullOrEmpty(csv)) return this;

            var headers = csv.Split(new[] { sep }, System.StringSplitOptions.RemoveEmptyEntries);
            this.headers.Clear();
            headers.ToList().ForEach(x =>
            {
                if (!string.IsNullOrEmpty(x))
                    this.headers.Add(x.Trim());
            });
            return this;
        }
    }


}
