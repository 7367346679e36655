/*
 * Defines, for each result table of the Bitly connector, an ordered list of selectors. Each
 * selector picks a field out of a response record by path, names the column it fills, fixes the
 * column's data type and, for some, attaches an image or link renderer. Some epoch-typed fields
 * are followed by a selector from SelectorCreator.UnixEpochToUtc, so the table gets both the raw
 * value and a second UTC column. All lists are static fields shared by every caller, and
 * TableToSelector looks them up by table name string.
 */
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using APIConnectorInterfaces;

namespace BitlyConnector
{
    /// <summary>
    /// Holds only static, read-only-by-convention selector lists; nothing here is created per
    /// request, so changing a list in place changes it for every table built afterwards.
    /// </summary>
    internal class SELS
    {
        /// <summary>
        /// Mixes three selector kinds: a concatenator for domain_options, plain path selectors, and
        /// a UTC conversion placed right after the member_since epoch column it is given as its
        /// first argument.
        /// </summary>
        internal static List<Selector> UserInfo = new List<Selector>
        {
                    SelectorCreator.CreateConcatenatorSelectorFunction( "domain_options", "domain_options", eDataType.kString ),
                    new SelectorXPath() {XPath="login",Name="login",Type=eDataType.kString  },
                    new SelectorXPath() {XPath="display_name",Name="display_name",Type=eDataType.kString  },
                    new SelectorXPath() {XPath="full_name",Name="full_name",Type=eDataType.kString  },

                    new SelectorXPath() {XPath="member_since",Name="member_since",Type=eDataType.kUnixEpoch },
                    SelectorCreator.UnixEpochToUtc("member_since", "member_since_utc"),

                    new SelectorXPath() {XPath="profile_image",Name="profile_image",Renderer=ImageColumnRenderer.Global,Type=eDataType.kString },
                    new SelectorXPath() {XPath="profile_url",Name="profile_url",Renderer=LinkColumnRenderer.Global,Type=eDataType.kString  },
                    new SelectorXPath() {XPath="has_master",Name="has_master",Type=eDataType.kString  },
                    new SelectorXPath() {XPath="is_verified",Name="is_verified",Type=eDataType.kBoolean  },
                    new SelectorXPath() {XPath="is_enterprise",Name="is_enterprise",Type=eDataType.kBoolean  },
                    new SelectorXPath() {XPath="custom_short_domain",Name="custom_short_domain",Type=eDataType.kString  },
                    new SelectorXPath() {XPath="default_link_privacy",Name="default_link_privacy",Type=eDataType.kString  },
                };
        /// <summary>
        /// Uses the one-string SelectorXPath constructor instead of setting XPath and Name
        /// separately. Unlike the other lists, this one is not among the names chained into
        /// TableToSelector below, so a lookup by that dictionary will not find it.
        /// </summary>
        internal static List<Selector> ShareAccounts = new List<Selector>
        {
                    new SelectorXPath( "numeric_id") {Type=eDataType.kString  },
                    new SelectorXPath( "account_id") {Type=eDataType.kString  },
                    new SelectorXPath( "account_login") {Type=eDataType.kString  },
                    new SelectorXPath( "account_type") {Type=eDataType.kString  },
                    new SelectorXPath( "account_name") {Type=eDataType.kString  },
                    new SelectorXPath( "connected") {Type=eDataType.kUnixEpoch  },
                    new SelectorXPath( "full_name") {Type=eDataType.kString  },
                    new SelectorXPath( "is_delegated") {Type=eDataType.kBoolean  },
                    new SelectorXPath( "primary") {Type=eDataType.kBoolean  },
                    new SelectorXPath( "visible") {Type=eDataType.kBoolean  },
        };
        /// <summary>
        /// Link, long_url, aggregate_link and bundle_links get LinkColumnRenderer.Global.
        /// Created_at and modified_at each get a paired _utc column from the raw epoch field.
        /// </summary>
        internal static List<Selector> LinkHistory = new List<Selector>
        {
                    new SelectorXPath() {XPath="title",Name="title",Type=eDataType.kString },
                    new SelectorXPath() {XPath="link",Name="link",Renderer=LinkColumnRenderer.Global,Type=eDataType.kString  },
                    new SelectorXPath() {XPath="long_url",Name="long_url",Renderer=LinkColumnRenderer.Global,Type=eDataType.kString  },
                    new SelectorXPath() {XPath="aggregate_link",Name="aggregate_link",Renderer=LinkColumnRenderer.Global,Type=eDataType.kString  },
                    new SelectorXPath() {XPath="bundle_links",Name="bundle_links",Renderer=LinkColumnRenderer.Global,Type=eDataType.kString  },
                    new SelectorXPath() {XPath="client_id",Name="client_id",Type=eDataType.kString },
                    new SelectorXPath() {XPath="user_ts",Name="user_ts",Type=eDataType.kString },
                    new SelectorXPath() {XPath="created_at",Name="created_at",Type=eDataType.kUnixEpoch },
                    SelectorCreator.UnixEpochToUtc("created_at", "created_at_utc"),
                    new SelectorXPath() {XPath="modified_at",Name="modified_at",Type=eDataType.kUnixEpoch },
                    SelectorCreator.UnixEpochToUtc("modified_at", "modified_at_utc"),

                    new SelectorXPath() {XPath="archived",Name="archived",Type=eDataType.kBoolean },
                    new SelectorXPath() {XPath="private",Name="private",Type=eDataType.kBoolean }
        };
        /// <summary>
        /// A single column read from the link_clicks path.
        /// </summary>
        internal static List<Selector> Clicks = new List<Selector>()
        {
            new SelectorXPath() { XPath="link_clicks",Name="link_clicks",Type=eDataType.kUnixEpoch },
        };
        /// <summary>
        /// One row shape with a country string and its clicks value.
        /// </summary>
        internal static List<Selector> Countries = new List<Selector>()
        {
            new SelectorXPath() { XPath="country",Name="country",Type=eDataType.kString },
            new SelectorXPath() { XPath="clicks",Name="clicks",Type=eDataType.kUnixEpoch },
        };
        /// <summary>
        /// Referrer rows, built with the same one-string constructor form as ShareAccounts.
        /// </summary>
        internal static List<Selector> Referrers = new List<Selector>()
        {
            new SelectorXPath("referrer") {Type=eDataType.kString },
            new SelectorXPath("clicks") {Type=eDataType.kUnixEpoch },
            new SelectorXPath("referrer_app") {Type=eDataType.kString },
            new SelectorXPath("url") {Type=eDataType.kString },
        };
        /// <summary>
        /// Includes an error column so a record that reports an error still fills a row alongside
        /// any short_url and hash fields present.
        /// </summary>
        internal static List<Selector> Expand = new List<Selector>
        {
            new SelectorXPath("short_url") { Renderer=LinkColumnRenderer.Global,Type=eDataType.kString },
            new SelectorXPath("hash"){Type=eDataType.kString},
            new SelectorXPath("long_url") { Renderer=LinkColumnRenderer.Global,Type=eDataType.kString },
            new SelectorXPath("user_hash") {Type=eDataType.kString},
            new SelectorXPath("global_hash") {Type=eDataType.kString},
            new SelectorXPath("error") {Type=eDataType.kString },
        };
        /// <summary>
        /// Same created_at plus created_at_utc pairing as LinkHistory, with short_url rendered as a
        /// link.
        /// </summary>
        internal static List<Selector> Info = new List<Selector>
        {
            new SelectorXPath() {XPath="title",Name="title",Type=eDataType.kString },
            new SelectorXPath() { XPath="short_url",Name="short_url",Renderer=LinkColumnRenderer.Global,Type=eDataType.kString },

            new SelectorXPath() {XPath="created_at",Name="created_at",Type=eDataType.kUnixEpoch },
            SelectorCreator.UnixEpochToUtc("created_at", "created_at_utc"),

            new SelectorXPath() {XPath="created_by",Name="created_by",Type=eDataType.kString },
            new SelectorXPath() {XPath="global_hash",Name="global_hash",Type=eDataType.kString },
            new SelectorXPath() {XPath="user_hash",Name="user_hash",Type=eDataType.kString },
            new SelectorXPath() {XPath="error",Name="error",Type=eDataType.kString },
        };
        /// <summary>
        /// The path dt is exposed under the column name day_start. The UTC conversion is handed dt,
        /// the path in the response, not the renamed day_start, and outputs day_start_utc.
        /// </summary>
        internal static List<Selector> ClicksByDay = new List<Selector>()
        {
            new SelectorXPath() { XPath="dt",Name="day_start",Type=eDataType.kUnixEpoch },
            SelectorCreator.UnixEpochToUtc("dt", "day_start_utc"),
            new SelectorXPath() { XPath="clicks",Name="clicks",Type=eDataType.kUnixEpoch },
        };

        /// <summary>
        /// Static fields initialise in textual order, so this declaration must stay below the
        /// lists; moved above them, it would chain in lists that are still null. Eight table names
        /// are chained through EXT_AddTo here, and the result is exposed only through the
        /// IReadOnlyDictionary type.
        /// </summary>
        internal static IReadOnlyDictionary<string,List<Selector>> TableToSelector=new Dictionary<string,List<Selector>>().EXT_AddTo("UserInfo",UserInfo).EXT_AddTo( "LinkHistory", LinkHistory).EXT_AddTo("Clicks", Clicks).EXT_AddTo("Countries", Countries).EXT_AddTo("Referrers", Referrers).EXT_AddTo("Expand", Expand).EXT_AddTo("Info", Info).EXT_AddTo("ClicksByDay", ClicksByDay);

    }
}
