/*
 * Searches users by query, page by page. Screen names already returned are tracked, and only new
 * users are written. Paging stops on cancel, after 50 pages, when a page adds no new names, or
 * when a rate limit is ignored. An empty first page writes a schema-only table. Rows combine user
 * columns with the user's latest status, read under the status child.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        /*

        ░█░█░█▀▀░█▀▀░█▀▄░█▀▀░█▀▀░█▀█░█▀▄░█▀▀░█░█
        ░█░█░▀▀█░█▀▀░█▀▄░▀▀█░█▀▀░█▀█░█▀▄░█░░░█▀█
        ░▀▀▀░▀▀▀░▀▀▀░▀░▀░▀▀▀░▀▀▀░▀░▀░▀░▀░▀▀▀░▀░▀
        */

        private static readonly List<Selector>
            SELS_UserSearch = new List<Selector>();

        private static void initUserSearch()
        {
            SELS_UserSearch.AddRange(getUserSelectors(""));
            SELS_UserSearch.AddRange(getTweetObjectSelectors("status"));
        }


        private void writeUserSearchTable(RequestPackage r, Inputs i)
        {
            // Screen names seen on earlier pages. Pages can repeat results, and repeats are
            // filtered out here.
            var screenNms = new List<string>();

            var parameters = new Dictionary<string, string>();
            parameters.Add("q", i.searchTerm);
            // 20 users per page over at most 50 pages gives at most 1000 users.
            parameters.Add("count", "20");
            parameters.Add("include_entities", "true");
            for (int page = 1; page <= 50; page++)
            {
                // Progress is set before the request, so the total is always 50 even when the
                // search stops early.
                r.Progress.Set(50, page, string.Format("Requesting page {0} of {1}",
                    page, 50));

                // Checked before each request, so a cancel stops further calls but leaves earlier
                // pages written.
                if (r.Progress.Cancelled) break;

                
                string jsonStr = null;
                parameters["page"] = page.ToString();
                try
                {
                    jsonStr = this._httpAPI.EXT_GET(
                        "https://api.twitter.com/1.1/users/search.json",
                        parameters, i,
                        TrackingInfo.TableAndPage(r.TableName, page));
                }
                catch (Exception e)
                {
                    if (RateLimitError.IsRateLimitEx(e) && i.ignoreRateLimitErrors)
                    {
                        Logger.Warn(this, "Rate limited but " + pIgnoreRateLimitErrors.Key
                            + " set to true so this will be silently ignored.");
                        this.WriteZeroRows(r, SELS_UserSearch);
                        break;
                    }
                    throw;
                }



                var xml = this.DataHelper.ConvertJsonToXml("{DATA: " + jsonStr + "}",
                    null, "DATA");

                var users = xml.SafeSelectNodes("DATA/DATA");

                // Only an empty first page writes the empty schema. An empty later page adds no
                // names and ends the loop through noNewUsers.
                if (page == 1 && users.Count == 0)
                {
                    this.WriteZeroRows(r, SELS_UserSearch);
                    return;
                }

                var usersNew = new List<XmlNode>();
                var noNewUsers = true;
                foreach (XmlNode user in users)
                {
                    // A name is new only if no earlier page or earlier node on this page had it.
                    var name = user["screen_name"].InnerText;
                    if (!screenNms.Contains(name))
                    {
                        screenNms.Add(name);
                        usersNew.Add(user);
                        noNewUsers = false;
                    }
                }
                // A page made up entirely of repeats ends the search without being written.
                if (noNewUsers) break;


                using (var tble = this.DataHelper.ConvertToDataTable(
                    usersNew, SELS_UserSearch))
                {
                    r.Write(tble);
                }
            }
        }
    }
}
