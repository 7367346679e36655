/*
 * Tracks the XML nodes seen so far, counts duplicates and uniques, and filters a node sequence
 * down to its unique nodes.
 */
using System.Collections.Generic;
using System.Xml;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IDuplicateXmlNodeTracker
    {
        int DuplicateCount { get; }

        int UniqueCount { get; }

        bool Track(XmlNode n);

        IList<XmlNode> GetUniques(IEnumerable<XmlNode> nodes);
    }
}
