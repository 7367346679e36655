using System.Collections.Generic;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// A named link the UI shows beside a connector (API docs, status page, terms, revoke access …).
    /// </summary>
    public class UsefulLink
    {
        public string Name { get; }
        public string Url { get; }
        public string Notes { get; }

        public UsefulLink(string name, string url, string notes = null)
        {
            Name = name;
            Url = url;
            Notes = notes;
        }

        public static IEnumerable<UsefulLink> Single(string url) => Single(url, url);

        public static IEnumerable<UsefulLink> Single(string name, string url) => Single(name, url, null);

        public static IEnumerable<UsefulLink> Single(string name, string url, string notes)
        {
            return new[] { new UsefulLink(name, url, notes) };
        }
    }
}
