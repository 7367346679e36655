using APIConnectorInterfaces.Interfaces;
using System.Collections.Generic;
using System.Xml;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Remembers the nodes it has tracked, by the text of an id child when one is named (and
    /// present), else by the whole node's XML.
    /// </summary>
    public class DuplicateXmlNodeTracker : IDuplicateXmlNodeTracker
    {
        private readonly string _idChildName;
        private readonly HashSet<string> _seen = new HashSet<string>();

        public DuplicateXmlNodeTracker()
        {
        }

        /// <summary>
        /// Nodes are the same when their idChildName children hold the same text.
        /// </summary>
        public DuplicateXmlNodeTracker(string idChildName)
        {
            _idChildName = idChildName;
        }

        public int DuplicateCount { get; private set; }

        public int UniqueCount { get; private set; }

        /// <summary>
        /// True when n was seen before (a duplicate, counted); false when it is new and is now
        /// remembered. A null node counts as neither and gives false.
        /// </summary>
        public bool Track(XmlNode n)
        {
            if (n == null)
                return false;
            if (_seen.Add(KeyOf(n)))
            {
                UniqueCount++;
                return false;
            }
            DuplicateCount++;
            return true;
        }

        /// <summary>
        /// The nodes not seen before, in order; each is tracked.
        /// </summary>
        public IList<XmlNode> GetUniques(IEnumerable<XmlNode> nodes)
        {
            var uniques = new List<XmlNode>();
            if (nodes == null)
                return uniques;
            foreach (var n in nodes)
            {
                if (n != null && !Track(n))
                    uniques.Add(n);
            }
            return uniques;
        }

        private string KeyOf(XmlNode n)
        {
            if (!string.IsNullOrEmpty(_idChildName))
            {
                var id = n.SelectSingleNode(_idChildName);
                if (id != null)
                    return "id:" + id.InnerText;
            }
            return "xml:" + n.OuterXml;
        }
    }
}
