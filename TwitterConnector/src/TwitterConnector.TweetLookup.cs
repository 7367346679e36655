/*
 * Looks up up to 100 tweets by id in a single request. The extended tweet mode is requested, and
 * the rows are built from a selector list. The columns cover the tweet, its metadata, its author,
 * its place, geo and coordinates, and then the same again for any retweeted_status. Selectors
 * tagged Advanced are marked so that callers can tell them apart from the basic columns. An
 * ignored rate limit yields an empty table with the full schema instead of an error.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;
using System.Linq;


namespace TwitterConnector
{
    partial class TwitterConnector
    {
       
        private static readonly List<Selector> SELS_TweetLookup
            = new List<Selector>();

        private static void initTweetLookup()
        {
           
            SELS_TweetLookup.AddRange(getTweetObjectSelectors(""));
            // Only the result_type column of this pair carries the Advanced tag here, while both
            // retweeted_status metadata columns do.
            SELS_TweetLookup.AddRange(new[] {
                new SelectorXPath { Name = "metadata_result_type",
                    XPath = "metadata/result_type", Tag="Advanced" },
                new SelectorXPath { Name = "metadata_iso_language_code",
                    XPath = "metadata/iso_language_code" },
            });
            // The author's columns come from the user child, so each row holds both the tweet and
            // its author.
            SELS_TweetLookup.AddRange(getUserSelectors("user"));
            SELS_TweetLookup.AddRange(getPlaceSelectors(""));
            SELS_TweetLookup.AddRange(getGeoSelectorsSelectors(""));
            SELS_TweetLookup.AddRange(getCoordSelectorsSelectors(""));

            SELS_TweetLookup.AddRange(getTweetObjectSelectors("retweeted_status"));
            SELS_TweetLookup.AddRange(new[] {
                new SelectorXPath { Name = "retweeted_status_metadata_result_type",
                    XPath = "retweeted_status/metadata/result_type", Tag="Advanced" },
                new SelectorXPath { Name = "retweeted_status_metadata_iso_language_code",
                    XPath = "retweeted_status/metadata/iso_language_code" , Tag="Advanced" },
            });
            SELS_TweetLookup.AddRange(getUserSelectors("retweeted_status/user"));
            SELS_TweetLookup.AddRange(getPlaceSelectors("retweeted_status"));
            SELS_TweetLookup.AddRange(getGeoSelectorsSelectors("retweeted_status"));
            SELS_TweetLookup.AddRange(getCoordSelectorsSelectors("retweeted_status"));
        }

        private void writeTweetLookupTable(RequestPackage r, Inputs i)
        {
            // Spaces are removed before splitting, so "1, 2,2" becomes ["1","2","2"]. Distinct
            // leaves 2 ids, and only that distinct count is checked against 100.
            var twids = i.tweetId.Replace(" ", "").Split(',');
            var distinctTWIDs = twids.Distinct();
            if (distinctTWIDs.Count() > 100)
            {
                throw new APIConnectorException(
                    "You can specify a maximum of 100 Tweet IDs for this table.", this);
            }

            var URL = @"https://api.twitter.com/1.1/statuses/lookup.json";           
            // The id parameter is the raw input, with its spaces and duplicates; the cleaned list
            // is used only for counting.
            var parameters = new Dictionary<string, string> { { "id", i.tweetId },
                                                              { "tweet_mode", "extended" } };
            

            try
            {
                var jsonStr = this._httpAPI.EXT_GET(URL, parameters, i, TrackingInfo.Table(r.TableName));
                var xml = this.DataHelper.ConvertJsonToXml("{DATA:" + jsonStr + "}",
                null, "DATA");

                // Each child of the root DATA element is one tweet from the returned array, and
                // each becomes one row.
                using (var tble = this.DataHelper.ConvertToDataTable(
                    xml["DATA"].ChildNodes.Cast<System.Xml.XmlNode>(),
                    SELS_TweetLookup))
                {
                    r.WriteSingle(tble);
                }
            }
            catch (System.Exception e)
            {
                // With the flag off, the rate-limit error and every other error are rethrown
                // unchanged.
                if (RateLimitError.IsRateLimitEx(e) && i.ignoreRateLimitErrors)
                {
                    Logger.Warn(this, e, r.TableName + " rate limited but "
                        + pIgnoreRateLimitErrors.Key + " set to true so this will be silently ignored.");
                    this.WriteZeroRows(r, SELS_TweetLookup);
                }
                else throw;
            }          
        }
    }
}
