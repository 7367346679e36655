using System.Collections.Generic;
using System.Linq;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// A request URL whose query parameters are set one by one (a parameter set again replaces its
    /// value); values are given not URL-encoded. A query already in the URL is kept as its first parameters.
    /// </summary>
    public class APIQuery
    {
        private readonly string _baseUrl;
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();

        public APIQuery(string url)
        {
            var q = url.IndexOf('?');
            _baseUrl = q < 0 ? url : url.Substring(0, q);
            if (q >= 0)
            {
                var existing = Helpers.Web.ParseQueryString(url.Substring(q + 1), false);
                foreach (string key in existing)
                    _params.Add(new KeyValuePair<string, string>(key, existing[key]));
            }
        }

        public APIQuery SetQueryParam(string name, string value)
        {
            var i = _params.FindIndex(p => p.Key == name);
            if (i < 0)
                _params.Add(new KeyValuePair<string, string>(name, value));
            else
                _params[i] = new KeyValuePair<string, string>(name, value);
            return this;
        }

        /// <summary>
        /// The parameter's value; null when it is not set.
        /// </summary>
        public string GetParam(string name)
        {
            return _params.Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();
        }

        public string GetUrl()
        {
            if (_params.Count == 0)
                return _baseUrl;
            return _baseUrl + "?" + string.Join("&", _params.Select(p => Helpers.Web.UrlEncode(p.Key) + "=" + Helpers.Web.UrlEncode(p.Value)));
        }
    }
}
