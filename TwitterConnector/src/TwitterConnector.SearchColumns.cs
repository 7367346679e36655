/*
 * Declares the selector lists for the Search and SearchAdvanced tables; onRequestTable passes one
 * of them to writeSearchTable.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        private static readonly List<Selector>
            SELS_Search_Advanced = new List<Selector>();

        private static readonly List<Selector>
            SELS_Search_Simple = new List<Selector>();
    }
}
