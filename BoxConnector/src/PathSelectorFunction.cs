/*
 * Joins the text of one property from each node that the collection path selects into a single
 * slash-separated path string, which becomes this selector's value.
 */
using System.Text;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace BoxConnector
{
    public class PathSelectorFunction : SelectorFunction
    {
        private string _collectionXPath;
        private string _propertyXPath;

        public string CollectionXPath
        {
            set
            {
                _collectionXPath = value;
            }
        }

        public string PropertyXPath
        {
            set
            {
                _propertyXPath = value;
            }
        }

        public PathSelectorFunction()
        {
            // The second lambda argument is ignored, and both paths are read when the lambda runs,
            // so setting them after construction still takes effect.
            GetValue = (node, _) =>
            {
                var ancestorNodes = node.SafeSelectNodes(_collectionXPath);
                var sb = new StringBuilder();

                foreach (var ancestorNode in ancestorNodes)
                {
                    var ancestorNameNode = ancestorNode.SelectSingleNode(_propertyXPath);

                    // Missing or empty properties are skipped, so texts "A", "", "B" give "A/B".
                    if (ancestorNameNode != null && !string.IsNullOrEmpty(ancestorNameNode.InnerText))
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append("/");
                        }
                        sb.Append(ancestorNameNode.InnerText);
                    }
                }

                // With no matching text, this returns an empty string.
                return sb.ToString();
            };
        }
    }
}
