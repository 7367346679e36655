/*
 * Builds the Favorites column selectors. Tweet, user, place, geo and coordinate columns are read
 * from each tweet node. The same groups are then read again from its retweeted_status child, so a
 * retweet and its original share one row. processTimeLine uses this list to turn each page into
 * rows.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        /*

        ░█▀▀░█▀█░█░█░█▀▀
        ░█▀▀░█▀█░▀▄▀░▀▀█
        ░▀░░░▀░▀░░▀░░▀▀▀

        */
        
        private static readonly List<Selector> SELS_Favs = new List<Selector>();

        private static void initFavsTimelineLookup()
        {
            SELS_Favs.AddRange(getTweetObjectSelectors(""));
            SELS_Favs.AddRange(getUserSelectors("user"));
            SELS_Favs.AddRange(getPlaceSelectors(""));
            SELS_Favs.AddRange(getGeoSelectorsSelectors(""));
            SELS_Favs.AddRange(getCoordSelectorsSelectors(""));

            // The retweeted_status columns stay empty for tweets that are not retweets.
            SELS_Favs.AddRange(getTweetObjectSelectors("retweeted_status"));
            SELS_Favs.AddRange(getUserSelectors("retweeted_status/user"));
            SELS_Favs.AddRange(getPlaceSelectors("retweeted_status"));
            SELS_Favs.AddRange(getGeoSelectorsSelectors("retweeted_status"));
            SELS_Favs.AddRange(getCoordSelectorsSelectors("retweeted_status"));
        }
    }
}
