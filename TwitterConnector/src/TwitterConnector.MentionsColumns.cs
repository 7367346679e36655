/*
 * Declares the column selectors processTimeLine uses to turn Mentions pages into rows.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        private static readonly List<Selector>
            SELS_Mentions = new List<Selector>();
    }
}
