/*
 * Downloads a user's follower ids or friend ids page by page by following cursors, and writes them
 * as one single-column table. When a request stamp is given, it also saves a one-row info table
 * under that stamp in _postResponseTables. The table holds the last cursor and any rate-limit
 * details, and onRequestTable serves it later as Post_FollowerIds_Info or Post_FriendIds_Info. A
 * caller can therefore resume from next_cursor after a partial load.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        /*

        ░█▀▀░█▀█░█░░░█░░░█▀█░█░█░█▀▀░█▀▄░█▀▀
        ░█▀▀░█░█░█░░░█░░░█░█░█▄█░█▀▀░█▀▄░▀▀█
        ░▀░░░▀▀▀░▀▀▀░▀▀▀░▀▀▀░▀░▀░▀▀▀░▀░▀░▀▀▀

        ░█▀▀░█▀█░█▀▀░▀█▀
        ░█▀▀░█░█░█▀▀░░█░
        ░▀░░░▀▀▀░▀▀▀░░▀░

        */

        private const string TABLE_Post_FollowerIds_Info = "Post_FollowerIds_Info";
        /// <summary>
        /// Table names used both as onRequestTable case labels and as keys in _postResponseTables.
        /// </summary>
        private const string TABLE_Post_FriendIds_Info = "Post_FriendIds_Info";
        private const string TABLE_FollowerIds = "FollowerIds";
        private const string TABLE_FriendIds = "FriendIds";

        /// <summary>
        /// A single id column, used only to write an empty table when a rate limit is ignored.
        /// </summary>
        private static readonly List<Selector> SELS_FollowersFollowingIds = new List<Selector>();

        private static void initFollowersIds()
        {
            SELS_FollowersFollowingIds.Add(new SelectorXPath { Name = "id", XPath = "ids" });
        }

        /// <summary>
        /// All pages are gathered into outputTable, which is written once after the loop. Ids from
        /// pages fetched before a stop are therefore kept, whether the stop was a cancel or an
        /// ignored rate limit.
        /// </summary>
        private void writeFriendsFollowerFriendIds(RequestPackage r, Inputs inputs, bool isFollowers)
        {
            var URL = (isFollowers)
                ? @"https://api.twitter.com/1.1/followers/ids.json"
                : "https://api.twitter.com/1.1/friends/ids.json";

            var parameters = new Dictionary<string, string>();

            // A screen name takes precedence; user_id is sent only when no screen name is given.
            if (!string.IsNullOrEmpty(inputs.userName))
            {
                parameters.Add("screen_name", inputs.userName);
            }
            else if (!string.IsNullOrWhiteSpace(inputs.userId))
            {
                parameters.Add("user_id", inputs.userId);
            }
            else
            {
                throw new APIConnectorInterfaces.Exceptions.APIConnectorException("No screen_name or user_id parameter passed.", this);
            }

            // 5000 ids per request, so a user with 12000 followers needs three pages.
            parameters["count"] = "5000";
            if (!string.IsNullOrWhiteSpace(inputs.cursor))
            {
                parameters["cursor"] = inputs.cursor;
            }

            var pageCount = 0;
            var outputTable = new DataTable();
            outputTable.Columns.Add("id");
            // Starts from the caller's cursor, so an info table written after a first-page rate
            // limit hands back the same cursor to retry.
            string nextCursor = inputs.cursor ?? "";

            // Stays null unless a rate limit is ignored; it decides which row shape the info table
            // gets.
            RateLimitError rateLimitException = null;
            while (true)
            {
                pageCount++;
                string jsonStr = "";
                try
                {
                    jsonStr = this._httpAPI.EXT_GET(URL, parameters, inputs,
                    TrackingInfo.Table(r.TableName));
                }
                catch (Exception e)
                {
                    // When the flag is off, every error, rate limits included, propagates to the
                    // caller.
                    if (RateLimitError.IsRateLimitEx(e) && inputs.ignoreRateLimitErrors)
                    {
                        rateLimitException = RateLimitError.FromException(e);
                        Logger.Warn(this, "Rate limited but " + pIgnoreRateLimitErrors.Key
                            + " set to true so this will be silently ignored.");
                        // Writes the id column schema, then leaves the loop. Ids already collected
                        // are still written at the end.
                        this.WriteZeroRows(r, SELS_FollowersFollowingIds);
                        break;
                    }
                    throw;
                }

                // The response is wrapped under a DATA key so that the JSON becomes XML with a
                // single root.
                var xml = this.DataHelper.ConvertJsonToXml("{DATA:" + jsonStr + "}",
                    null, "DATA");

                // Each element of the JSON ids array becomes its own ids element, so each one
                // yields one row.
                foreach (XmlNode nd in xml.SafeSelectNodes("DATA/DATA/ids"))
                {
                    outputTable.Rows.Add(nd.InnerText);
                }

                // Read before the cancel check, so a cancelled load stores the cursor after the
                // ids it kept.
                var nxtCurNd = xml.SelectSingleNode("DATA/DATA/next_cursor");
                nextCursor = nxtCurNd?.InnerText ?? "";

                r.Progress.Set(0, 0, string.Format("Downloading page {0} of data", pageCount));
                if (r.Progress.Cancelled) break;

                // A next_cursor of "0" or a missing cursor marks the last page. For example, a
                // next_cursor of 1234 is sent as cursor on the next request.
                if (nxtCurNd != null && nxtCurNd.InnerText != "0")
                {
                    parameters["cursor"] = nxtCurNd.InnerText;
                    continue;
                }
                else break;

            }

            // Without a stamp there is nowhere to key the info table, so none is stored.
            if (!string.IsNullOrEmpty(inputs.stamp))
            {

                var postInfoTable = new DataTable();
                postInfoTable.Columns.Add("next_cursor");
                postInfoTable.Columns.Add("was_rate_limited");
                postInfoTable.Columns.Add("utc_reset");
                postInfoTable.Columns.Add("seconds_to_reset");
                if (rateLimitException == null)
                {
                    // With no rate limit, only two of the four columns get values. After a
                    // complete load next_cursor is "0".
                    postInfoTable.Rows.Add(nextCursor, "false");
                }
                else
                {
                    postInfoTable.Rows.Add(nextCursor,
                        "true",
                        rateLimitException.UTCReset
                            .EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING),
                        rateLimitException.ResetInSeconds);
                }

                var tbleName = isFollowers ? TABLE_Post_FollowerIds_Info : TABLE_Post_FriendIds_Info;
                // The callback does nothing when there was no rate limit. Otherwise it rewrites
                // seconds_to_reset from ResetInSeconds each time the store invokes it.
                _postResponseTables.Set(tbleName, inputs.stamp,
                    postInfoTable, delegate () { if (rateLimitException != null) { postInfoTable.Rows[0]["seconds_to_reset"] = rateLimitException.ResetInSeconds; }; return; });
            }

            r.Write(outputTable);
        }
    }
}
