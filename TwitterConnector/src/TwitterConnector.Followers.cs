/*
 * Downloads full user objects for a user's followers or friends, following next_cursor until it
 * reaches "0". Each page is written to the request as it arrives. Rows come from the user fields
 * plus the user's latest status, read under its status child. A screen name or user id is
 * required, and an ignored rate limit ends the load with a schema-only write.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        /*

        ░█▀▀░█▀█░█░░░█░░░█▀█░█░█░█▀▀░█▀▄░█▀▀
        ░█▀▀░█░█░█░░░█░░░█░█░█▄█░█▀▀░█▀▄░▀▀█
        ░▀░░░▀▀▀░▀▀▀░▀▀▀░▀▀▀░▀░▀░▀▀▀░▀░▀░▀▀▀

        ░█▀▀░▀█▀░█▀▀░▀▀█
        ░█▀▀░░█░░▀▀█░░▄▀
        ░▀░░░░▀░░▀▀▀░░▀░
        */

        private static readonly List<Selector>
            SELS_FollowersFollowing = new List<Selector>();

        /// <summary>
        /// User columns are read at the node root, and tweet, place, geo and coordinate columns
        /// under the status child.
        /// </summary>
        private static void initFollowers()
        {
            var selC = SELS_FollowersFollowing;
            selC.AddRange(getUserSelectors(""));
            selC.AddRange(getTweetObjectSelectors("status"));
            selC.AddRange(getPlaceSelectors("status"));
            selC.AddRange(getGeoSelectorsSelectors("status"));
            selC.AddRange(getCoordSelectorsSelectors("status"));
        }


        /// <summary>
        /// The followers flag picks both the endpoint and the tracking label.
        /// </summary>
        private void writeFollowersOrFollowing(RequestPackage r, Inputs inputs, bool followers)
        {
            var parameters = new Dictionary<string, string>();
            var URL = (followers) ? @"https://api.twitter.com/1.1/followers/list.json"
                                            : "https://api.twitter.com/1.1/friends/list.json";

            // A screen name takes precedence over a user id; passing neither throws before any
            // request is made.
            if (!string.IsNullOrEmpty(inputs.userName))
            {
                parameters.Add("screen_name", inputs.userName);
            }
            else if (!string.IsNullOrEmpty(inputs.userId))
            {
                parameters.Add("user_id", inputs.userId);
            }
            else
            {
                throw new APIConnectorInterfaces.Exceptions.APIConnectorException(
                    "No screen_name or user_id parameter passed.", this);
            }

            // count = 200 is max
            parameters.Add("count", "200");


            // The page number is used only for tracking and progress text; paging itself follows
            // the cursor.
            var pageCount = 0;

            while (true)
            {
                pageCount++;

                string jsonStr = "";
                try
                {
                    jsonStr = this._httpAPI.EXT_GET(URL, parameters, inputs,
                    TrackingInfo.TableAndPage(followers ? "Followers" : "Following", pageCount));
                }
                catch (Exception e)
                {
                    // Pages written before the rate limit stay written; WriteZeroRows adds an
                    // empty table with the same columns.
                    if (RateLimitError.IsRateLimitEx(e) && inputs.ignoreRateLimitErrors)
                    {
                        Logger.Warn(this, "Rate limited but " + pIgnoreRateLimitErrors.Key
                            + " set to true so this will be silently ignored.");
                        this.WriteZeroRows(r, SELS_FollowersFollowing);
                        break;
                    }
                    throw;
                }

                // The JSON is wrapped under a DATA key so that it converts to XML with one root;
                // each user in the users array becomes a DATA/DATA/users node.
                var xml = this.DataHelper.ConvertJsonToXml("{DATA:" + jsonStr + "}",
                    null, "DATA");
                var usersNds = xml.SafeSelectNodes("DATA/DATA/users");

                r.Progress.Set(0, 0, string.Format("Downloading page {0} of data", pageCount));

                // The cancel check comes before the write, so a page that has been fetched but
                // arrives after a cancel is dropped.
                if (r.Progress.Cancelled) break;

                using (var tble = this.DataHelper.ConvertToDataTable(usersNds,
                    SELS_FollowersFollowing))
                {
                    r.Write(tble);
                }


                // The cursor is read only after the write; "0" or a missing node ends the loop.
                var nxtCurNd = xml.SelectSingleNode("DATA/DATA/next_cursor");
                if (nxtCurNd != null && nxtCurNd.InnerText != "0")
                {
                    parameters["cursor"] = nxtCurNd.InnerText;
                    continue;
                }
                else break;

            }
        }
    }
}
