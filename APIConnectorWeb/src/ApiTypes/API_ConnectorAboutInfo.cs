/*
 * Describes a connector for display: permissions, version text, beta flag, wiki page, RSS feed URL
 * and several groups of named links such as docs, status page and demo apps. All properties are
 * settable except IsBeta, which only this assembly can set.
 */
using System;
using System.Collections.Generic;

namespace APIConnectorWeb.ApiTypes
{
    public class API_ConnectorAboutInfo
    {
        /// <summary>
        /// Version 1.0 as a shared internal constant; Version below is plain text, not this type.
        /// </summary>
        internal static readonly System.Version V1 = new System.Version(1, 0);

        public IEnumerable<string> Permissions { get; set; }
        public string Version { get; set; }
        public bool IsBeta { get; internal set; }
        public string WikiPage { get; set; }
        public IEnumerable<API_UsefulLink> ApiChangeLog { get; set; }
        public IEnumerable<API_UsefulLink> ApiDocs { get; set; }
        public IEnumerable<API_UsefulLink> ApiStatusPage { get; set; }
        public IEnumerable<API_UsefulLink> ApiTermsOfUse { get; set; }
        public IEnumerable<API_UsefulLink> DemoApps { get; set; }
        public IEnumerable<API_UsefulLink> RevokeAccessList { get; set; }
        public string ApiRssFeedUrl { get; set; }
    }
}
