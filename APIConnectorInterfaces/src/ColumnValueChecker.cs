using System;
using System.Collections.Generic;
using System.Xml;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Keeps every id it has seen for the life of the instance, so one checker should be used per
    /// result set; a fresh instance forgets earlier pages.
    /// </summary>
    public class ColumnValueChecker
    {
        private readonly Func<XmlNode, bool> _check;
        private readonly List<string> allColumnValues = new List<string>();

        public ColumnValueChecker(string uniqueColumnXPath)
        {
            // With no XPath given, every node counts as unique and nothing is filtered.
            if(string.IsNullOrEmpty(uniqueColumnXPath))
            {
                _check = xmlNode =>
                {
                    return true;
                };
            }
            else
            {
                _check = xmlNode =>
                {
                    XmlNode idNode = xmlNode.SelectSingleNode(uniqueColumnXPath);

                    // Nodes lacking the id element are always kept, so they can never be reported
                    // as duplicates.
                    if (idNode == null)
                    {
                        return true;
                    }
                    if (string.IsNullOrEmpty(idNode.InnerText))
                    {
                        return true; //no meaningful value, just keep 
                    }
                    string id = idNode.InnerText;
                    // List lookup is linear, so checking n nodes costs about n squared
                    // comparisons.
                    if (allColumnValues.Contains(id))
                    {
                        return false; //we don't want this one as we've already got it and don't want duplicates
                    }
                    allColumnValues.Add(id);
                    return true;
                };
            }
        }

        public bool IsUnique(XmlNode node)
        {
            return _check(node);
        }
    }

    /// <summary>
    /// Compares only the first row of a page against the last row of the previous page, by exact
    /// OuterXml; duplicates elsewhere pass through.
    /// </summary>
    public class DuplicatedNodesChecker
    {
        public List<XmlNode> RemoveDuplicatedNodes(List<XmlNode> nodes)
        {
            //Some connectors return all data since a particular date/time, including transactions. This means 
            //that we encounter a transaction on one page, then later get it again as the last result on the page.
            //we will record the last transaction on one page, and if the first transaction on a subsequent page is the same we'll quietly drop it 

            if (nodes.Count > 0)
            {
                // Starts as an empty string, so the first page never drops a row unless its first
                // node's OuterXml were empty.
                if (nodes[0].OuterXml == _lastRowOnPrevousPage)
                {
                    nodes.RemoveAt(0); //duplicate record - we can drop it
                }
                // The page may have become empty after the removal; the previous last row is then
                // kept for the next page.
                if (nodes.Count > 0)
                {
                    _lastRowOnPrevousPage = nodes[nodes.Count - 1].OuterXml;
                }
            }
            return nodes;
        }

        private string _lastRowOnPrevousPage = "";

    }
}
