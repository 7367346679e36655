/*
 * Names the UserLookup and UserLookupById tables, and the info tables that onRequestTable serves
 * from _postResponseTables by request stamp. It also declares the user-lookup selector list.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        /*

        ░█░█░█▀▀░█▀▀░█▀▄░█░░░█▀█░█▀█░█░█░█▀█
        ░█░█░▀▀█░█▀▀░█▀▄░█░░░█░█░█░█░█▄█░█▀▀
        ░▀▀▀░▀▀▀░▀▀▀░▀░▀░▀▀▀░▀▀▀░▀▀▀░▀░▀░▀░░


        ░▀█▀░█▀▄░█▀▄░█▀█░
        ░░█░░█░█░█░█░█▀█░
        ░░▀░░▀▀░░▀▀░░▀░▀░

        */

        private const string TABLE_UserLookup = "UserLookup";
        private const string TABLE_UserLookupById = "UserLookupById";


        /// <summary>
        /// Reading these tables returns whatever was stored under the same stamp by an earlier
        /// lookup.
        /// </summary>
        private const string TABLE_Post_UserLookup_Info = "Post_UserLookup_Info";
        private const string TABLE_Post_UserLookupById_Info = "Post_UserLookupById_Info";

        private static readonly List<Selector>
            SELS_UserLookup = new List<Selector>();
    }
}
