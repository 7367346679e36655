/*
 * Fills the direct-message column selectors, read from the root of each event node, which
 * processDirectMessages uses to build rows and empty tables.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        private static readonly List<Selector>
            SELS_DMs = new List<Selector>();

        private static void initDMs()
        {
            SELS_DMs.AddRange(getDMTweetSelectors(""));
        }
    }

}
