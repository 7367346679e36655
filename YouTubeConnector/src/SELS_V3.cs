/*
 * Holds the column definitions that turn each item node of a YouTube response into one table row.
 * Every selector names a column, gives a path relative to the item node, a data type and, where
 * needed, a renderer or date format. buildLinkSelector adds computed columns that prefix a base
 * URL to a node's text. The TableToSelector dictionary at the end maps table names to these lists,
 * and several tables share one list: the two video searches share one, the three activity tables
 * share one, and the two comment tables share one. Static fields are initialized in the order they
 * appear, so DateTimeFormat must come before the lists and the lists before TableToSelector.
 * Otherwise those later fields would read null.
 */
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;

namespace YouTubeConnector
{
    /// <summary>
    /// Has only static members and no instance state, so the lists are built once per application
    /// domain and shared by every caller. Any code that mutates a list changes it for every table
    /// mapped to it.
    /// </summary>
    public class SELS_V3
    {
        /// <summary>
        /// Used as the FormatString of every eDateTime column below. It is declared above the
        /// selector lists because static initializers run top to bottom. If it moved below them,
        /// each date column would be created while this field is still null.
        /// </summary>
        private static readonly string DateTimeFormat = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET;

        private static Selector buildLinkSelector(string baseUrl, string xpathToAppend, string columnName)
        {
            // The lambda captures baseUrl and xpathToAppend. Each call therefore yields an
            // independent selector: the videoLink and channelLink columns come from separate calls
            // with different prefixes and paths.
            var s = new SelectorFunction()
            {
                Name = columnName,
                GetValue = (n, ns) =>
                {
                    // The path is relative, so it is resolved from the item node passed in, not
                    // from the document root. For an XML node, SelectSingleNode returns the first
                    // match or null when nothing matches.
                    var res = n.SelectSingleNode(xpathToAppend);
                    // Both the missing-node case and the blank-text case are rejected here. The
                    // whitespace test only decides whether to build a link; the text that is
                    // appended is used as is, untrimmed.
                    if (res != null && !string.IsNullOrWhiteSpace(res.InnerText))
                        return baseUrl + res.InnerText;
                    // Returns an empty cell rather than the bare base URL, so an item without an
                    // id never shows a link that points only at the site prefix.
                    return string.Empty;
                },
                Renderer = LinkColumnRenderer.Global,
                Type = eDataType.eString
            };
            // The selector is built once, when the enclosing list is initialized. Its GetValue
            // runs later, once per item node.
            return s;
        }
        
        //search
        internal static List<Selector> YT_searchVideos = new List<Selector>()
        {
            new SelectorXPath() { Name = "kind", XPath = "id/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "videoId", XPath = "id/videoId", Type = eDataType.eString },
            buildLinkSelector("https://www.youtube.com/watch?v=","id/videoId", "videoLink"),
            new SelectorXPath() { Name = "publishedAt", XPath = "snippet/publishedAt",Type = eDataType.eDateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { Name = "channelId", XPath = "snippet/channelId", Type = eDataType.eString },
            buildLinkSelector("https://www.youtube.com/channel/","snippet/channelId", "channelLink"),
            new SelectorXPath() { Name = "channelTitle", XPath = "snippet/channelTitle", Type = eDataType.eString },
            new SelectorXPath() { Name = "title", XPath = "snippet/title", Type = eDataType.eString },
            new SelectorXPath() { Name = "description", XPath = "snippet/description", Type = eDataType.eString },                      
            new SelectorXPath() { Name = "thumbnailDefaultUrl", XPath = "snippet/thumbnails/default/url", Renderer = ImageColumnRenderer.Global, Type = eDataType.eString },
            new SelectorXPath() { Name = "liveBroadcastContent", XPath = "snippet/liveBroadcastContent", Type = eDataType.eString }
        };
        /// <summary>
        /// Channel search results carry the channel id under id/channelId, where video search
        /// results use id/videoId. Both the raw id column and the channelLink column read that
        /// path, and the link is prefixed with the channel page URL. Unlike the video search list,
        /// there is no separate channelTitle column; title here is the channel's own title.
        /// </summary>
        internal static List<Selector> YT_searchChannels = new List<Selector>()
        {
            new SelectorXPath() { Name = "kind", XPath = "id/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "channelId", XPath = "id/channelId", Type = eDataType.eString },
            buildLinkSelector("https://www.youtube.com/channel/","id/channelId", "channelLink"),
            new SelectorXPath() { Name = "publishedAt", XPath = "snippet/publishedAt",Type = eDataType.eDateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { Name = "title", XPath = "snippet/title", Type = eDataType.eString },
            new SelectorXPath() { Name = "description", XPath = "snippet/description", Type = eDataType.eString },
            new SelectorXPath() { Name = "thumbnailDefaultUrl", XPath = "snippet/thumbnails/default/url", Renderer = ImageColumnRenderer.Global, Type = eDataType.eString },
            new SelectorXPath() { Name = "liveBroadcastContent", XPath = "snippet/liveBroadcastContent", Type = eDataType.eString },
        };


        //videos
        internal static List<Selector> YT_videoStatistics = new List<Selector>()
        {
            new SelectorXPath() { Name = "kind", XPath = "kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "id", XPath = "id", Type = eDataType.eString },
            new SelectorXPath() { Name = "title", XPath = "snippet/title", Type = eDataType.eString },
            new SelectorXPath() { Name = "description", XPath = "snippet/description", Type = eDataType.eString },
            
            new SelectorXPath() { Name = "viewCount", XPath = "statistics/viewCount", Type = eDataType.eNumeric },
            new SelectorXPath() { Name = "likeCount", XPath = "statistics/likeCount", Type = eDataType.eNumeric },
            new SelectorXPath() { Name = "dislikeCount", XPath = "statistics/dislikeCount", Type = eDataType.eNumeric },
            new SelectorXPath() { Name = "commentCount", XPath = "statistics/commentCount", Type = eDataType.eNumeric },            
        };

        /// <summary>
        /// Three columns read the same contentDetails/duration node. The first keeps the raw text.
        /// The other two come from SelectorCreator helpers given the same path with different
        /// output columns and types: duration_timespan as eString and duration_total_seconds as
        /// eNumeric. The remaining columns are plain string reads of the content detail fields,
        /// including licensedContent, which is kept as a string rather than eBool.
        /// </summary>
        internal static List<Selector> YT_videoStatisticsContentDetails = new List<Selector>()
        {
            new SelectorXPath() { Name = "duration", XPath = "contentDetails/duration", Type = eDataType.eString },
            SelectorCreator.ConvertFromISO8601("contentDetails/duration", "duration_timespan", eDataType.eString),
            SelectorCreator.ConvertFromISO8601ToSeconds("contentDetails/duration", "duration_total_seconds", eDataType.eNumeric),
            new SelectorXPath() { Name = "dimension", XPath = "contentDetails/dimension", Type = eDataType.eString },
            new SelectorXPath() { Name = "definition", XPath = "contentDetails/definition", Type = eDataType.eString },
            new SelectorXPath() { Name = "caption", XPath = "contentDetails/caption", Type = eDataType.eString },
            new SelectorXPath() { Name = "licensedContent", XPath = "contentDetails/licensedContent", Type = eDataType.eString },
        };
        /// <summary>
        /// Status columns for a video resource. The three status names stay strings, while
        /// embeddable and publicStatsViewable are typed eBool, so those two cells are converted
        /// according to the table's boolean handling rather than shown as raw text.
        /// </summary>
        internal static List<Selector> YT_videoStatisticsStatus = new List<Selector>()
        {
            new SelectorXPath() { Name = "uploadStatus", XPath = "status/uploadStatus", Type = eDataType.eString },
            new SelectorXPath() { Name = "privacyStatus", XPath = "status/privacyStatus", Type = eDataType.eString },
            new SelectorXPath() { Name = "license", XPath = "status/license", Type = eDataType.eString },
            new SelectorXPath() { Name = "embeddable", XPath = "status/embeddable", Type = eDataType.eBool},
            new SelectorXPath() { Name = "publicStatsViewable", XPath = "status/publicStatsViewable", Type = eDataType.eBool},
        };

        //channels
        internal static List<Selector> YT_channelStatistics = new List<Selector>()
        {
            new SelectorXPath() { Name = "kind", XPath = "kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "id", XPath = "id", Type = eDataType.eString },            
            new SelectorXPath() { Name = "viewCount", XPath = "statistics/viewCount", Type = eDataType.eNumeric },
            new SelectorXPath() { Name = "commentCount", XPath = "statistics/commentCount", Type = eDataType.eNumeric },
            new SelectorXPath() { Name = "subscriberCount", XPath = "statistics/subscriberCount", Type = eDataType.eNumeric },
            new SelectorXPath() { Name = "hiddenSubscriberCount", XPath = "statistics/hiddenSubscriberCount", Type = eDataType.eBool },
            new SelectorXPath() { Name = "videoCount", XPath = "statistics/videoCount", Type = eDataType.eNumeric }
        };

        //activites
        internal static List<Selector> YT_activities = new List<Selector>()
        {
            new SelectorXPath() { Name = "activityId", XPath = "id", Type = eDataType.eString },
            new SelectorXPath() { Name = "publishedAt", XPath = "snippet/publishedAt",Type = eDataType.eDateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { Name = "channelId", XPath = "snippet/channelId", Type = eDataType.eString },
            new SelectorXPath() { Name = "channelTitle", XPath = "snippet/channelTitle", Type = eDataType.eString },
            new SelectorXPath() { Name = "title", XPath = "snippet/title", Type = eDataType.eString },
            new SelectorXPath() { Name = "description", XPath = "snippet/description" },
            new SelectorXPath() { Name = "type", XPath = "snippet/type", Type = eDataType.eString },
            new SelectorXPath() { Name = "groupId", XPath = "snippet/groupId", Type = eDataType.eString },
            new SelectorXPath() { Name = "thumbnailDefaultUrl", XPath = "snippet/thumbnails/default/url", Renderer = ImageColumnRenderer.Global, Type = eDataType.eString },

            new SelectorXPath() { Name = "uploadVideoId", XPath = "contentDetails/upload/videoId", Type = eDataType.eString },

            new SelectorXPath() { Name = "likeResourceKind", XPath = "contentDetails/like/resourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "likeResourceVideoId", XPath = "contentDetails/like/resourceId/videoId", Type = eDataType.eString },

            new SelectorXPath() { Name = "favoriteResourceKind", XPath = "contentDetails/favorite/resourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "favoriteResourceVideoId", XPath = "contentDetails/favorite/resourceId/videoId", Type = eDataType.eString },

            new SelectorXPath() { Name = "commentResourceKind", XPath = "contentDetails/comment/resourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "commentResourceVideoId", XPath = "contentDetails/comment/resourceId/videoId", Type = eDataType.eString },
            new SelectorXPath() { Name = "commentResourceChannelId", XPath = "contentDetails/comment/resourceId/channelId", Type = eDataType.eString },

            new SelectorXPath() { Name = "subscriptionResourceKind", XPath = "contentDetails/subscription/resourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "subscriptionResourceChannelId", XPath = "contentDetails/subscription/resourceId/channelId", Type = eDataType.eString },

            new SelectorXPath() { Name = "playlistItemResourceKind", XPath = "contentDetails/playlistItem/resourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "playlistItemResourceChannelId", XPath = "contentDetails/playlistItem/resourceId/channelId", Type = eDataType.eString },
            new SelectorXPath() { Name = "playlistId", XPath = "contentDetails/playlistItem/playlistId", Type = eDataType.eString },
            new SelectorXPath() { Name = "playlistItemId", XPath = "contentDetails/playlistItem/playlistItemId", Type = eDataType.eString },

            new SelectorXPath() { Name = "recommendationResourceKind", XPath = "contentDetails/recommendation/resourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "recommendationResourceVideoId", XPath = "contentDetails/recommendation/resourceId/videoId", Type = eDataType.eString },
            new SelectorXPath() { Name = "recommendationResourceChannelId", XPath = "contentDetails/recommendation/resourceId/channelId", Type = eDataType.eString },
            new SelectorXPath() { Name = "recommendationReason", XPath = "contentDetails/recommendation/reason", Type = eDataType.eString },
            new SelectorXPath() { Name = "recommendationSeedResourceKind", XPath = "contentDetails/recommendation/seedResourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "recommendationSeedResourceVideoId", XPath = "contentDetails/recommendation/seedResourceId/videoId", Type = eDataType.eString },
            new SelectorXPath() { Name = "recommendationSeedResourceChannelId", XPath = "contentDetails/recommendation/seedResourceId/channelId", Type = eDataType.eString },
            new SelectorXPath() { Name = "recommendationSeedResourcePlaylistId", XPath = "contentDetails/recommendation/seedResourceId/playlistId", Type = eDataType.eString },

            new SelectorXPath() { Name = "bulletinResourceKind", XPath = "contentDetails/bulletin/resourceId/kind", Type = eDataType.eString },
            new SelectorXPath() { Name = "bulletinResourceVideoId", XPath = "contentDetails/bulletin/resourceId/videoId", Type = eDataType.eString },
            new SelectorXPath() { Name = "bulletinResourceChannelId", XPath = "contentDetails/bulletin/resourceId/channelId", Type = eDataType.eString },
            new SelectorXPath() { Name = "bulletinResourcePlaylistId", XPath = "contentDetails/bulletin/resourceId/playlistId", Type = eDataType.eString },

            new SelectorXPath() { Name = "socialType", XPath = "contentDetails/social/type", Type = eDataType.eString },
            new SelectorXPath() { Name = "socialResourceVideoId", XPath = "contentDetails/social/resourceId/videoId", Type = eDataType.eString },
            new SelectorXPath() { Name = "socialResourceChannelId", XPath = "contentDetails/social/resourceId/channelId", Type = eDataType.eString },
            new SelectorXPath() { Name = "socialResourcePlaylistId", XPath = "contentDetails/social/resourceId/playlistId", Type = eDataType.eString },
            new SelectorXPath() { Name = "socialAuthor", XPath = "contentDetails/social/author", Type = eDataType.eString },
            new SelectorXPath() { Name = "socialReferenceUrl", XPath = "contentDetails/social/referenceUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.eString },
            new SelectorXPath() { Name = "socialImageUrl", XPath = "contentDetails/social/imageUrl", Renderer = ImageColumnRenderer.Global, Type = eDataType.eString },

        };

        // comment threads
        internal static List<Selector> YT_comments = new List<Selector>()
        {
            new SelectorXPath() { Name = "id", XPath = "id", Type = eDataType.eString },
            new SelectorXPath() { Name = "channelId", XPath = "snippet/channelId", Type = eDataType.eString },
            new SelectorXPath() { Name = "videoId", XPath = "snippet/videoId", Type = eDataType.eString },   
		    new SelectorXPath() { Name = "textDisplay", XPath = "snippet/topLevelComment/snippet/textDisplay", Type = eDataType.eString },
		    new SelectorXPath(APIConnectorInterfaces.Tables_and_Data.Sels.SelectorXPath.ePostProcessing.UrlEncode) { Name = "textDisplay_urlEncoded", XPath = "snippet/topLevelComment/snippet/textDisplay", Type = eDataType.eString },
            new SelectorXPath() { Name = "authorDisplayName", XPath = "snippet/topLevelComment/snippet/authorDisplayName", Type = eDataType.eString },
		    new SelectorXPath() { Name = "authorProfileImageUrl", XPath = "snippet/topLevelComment/snippet/authorProfileImageUrl", Renderer = ImageColumnRenderer.Global, Type = eDataType.eString},
		    new SelectorXPath() { Name = "authorChannelUrl", XPath = "snippet/topLevelComment/snippet/authorChannelUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.eString},
		    new SelectorXPath() { Name = "authorChannelId", XPath = "snippet/topLevelComment/snippet/authorChannelId/value", Type = eDataType.eString },
            new SelectorXPath() { Name = "canRate", XPath = "snippet/topLevelComment/snippet/canRate", Type = eDataType.eString },
		    new SelectorXPath() { Name = "viewerRating", XPath = "snippet/topLevelComment/snippet/viewerRating", Type = eDataType.eString },
            new SelectorXPath() { Name = "likeCount", XPath = "snippet/topLevelComment/snippet/likeCount", Type = eDataType.eNumeric },          
		    new SelectorXPath() { Name = "publishedAt", XPath = "snippet/topLevelComment/snippet/publishedAt", Type = eDataType.eDateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { Name = "updatedAt", XPath = "snippet/topLevelComment/snippet/updatedAt", Type = eDataType.eDateTime, FormatString = DateTimeFormat },
            new SelectorXPath() { Name = "canReply", XPath = "snippet/canReply", Type = eDataType.eString },
            new SelectorXPath() { Name = "totalReplyCount", XPath = "snippet/totalReplyCount", Type = eDataType.eNumeric },
		    new SelectorXPath() { Name = "isPublic", XPath = "snippet/isPublic", Type = eDataType.eString },
	    };

        /// <summary>
        /// Columns for individual reply comments, mapped below to the CommentResponses table.
        /// Fields sit directly under snippet, whereas the thread list above reaches them through
        /// snippet/topLevelComment/snippet. This list adds parentId and leaves out the thread-level
        /// channelId, canReply, totalReplyCount and isPublic. textDisplay is read twice from the
        /// same node: once as is, and once through the UrlEncode post-processing option into
        /// textDisplay_urlEncoded. The author channel id comes from the nested value element, not
        /// from authorChannelId itself.
        /// </summary>
        internal static List<Selector> YT_commentResponses = new List<Selector>()
        {
            new SelectorXPath() { Name = "id", XPath = "id", Type = eDataType.eString },
            new SelectorXPath() { Name = "videoId", XPath = "snippet/videoId", Type = eDataType.eString },           
		    new SelectorXPath() { Name = "textDisplay", XPath = "snippet/textDisplay", Type = eDataType.eString },
		    new SelectorXPath(APIConnectorInterfaces.Tables_and_Data.Sels.SelectorXPath.ePostProcessing.UrlEncode) { Name = "textDisplay_urlEncoded", XPath = "snippet/textDisplay", Type = eDataType.eString },
            new SelectorXPath() { Name = "parentId", XPath = "snippet/parentId", Type = eDataType.eString },
            new SelectorXPath() { Name = "authorDisplayName", XPath = "snippet/authorDisplayName", Type = eDataType.eString },
		    new SelectorXPath() { Name = "authorProfileImageUrl", XPath = "snippet/authorProfileImageUrl", Renderer = ImageColumnRenderer.Global, Type = eDataType.eString },
		    new SelectorXPath() { Name = "authorChannelUrl", XPath = "snippet/authorChannelUrl", Renderer = LinkColumnRenderer.Global, Type = eDataType.eString},
		    new SelectorXPath() { Name = "authorChannelId", XPath = "snippet/authorChannelId/value", Type = eDataType.eString },
            new SelectorXPath() { Name = "canRate", XPath = "snippet/canRate", Type = eDataType.eString },
		    new SelectorXPath() { Name = "viewerRating", XPath = "snippet/viewerRating", Type = eDataType.eString },
            new SelectorXPath() { Name = "likeCount", XPath = "snippet/likeCount", Type = eDataType.eNumeric },          
		    new SelectorXPath() { Name = "publishedAt", XPath = "snippet/publishedAt", Type = eDataType.eDateTime, FormatString = DateTimeFormat},
            new SelectorXPath() { Name = "updatedAt", XPath = "snippet/updatedAt", Type = eDataType.eDateTime, FormatString = DateTimeFormat },            
	    };

        //map list of selectors to tables
        internal static Dictionary<string, List<Selector>> TableToSelector = new Dictionary<string, List<Selector>>()
            .EXT_AddTo("UserVideos", SELS_V3.YT_searchVideos)
            .EXT_AddTo("VideoSearch", SELS_V3.YT_searchVideos)            
            .EXT_AddTo("ChannelSearch", SELS_V3.YT_searchChannels)
            .EXT_AddTo("VideoStatistics", SELS_V3.YT_videoStatistics)
            .EXT_AddTo("ChannelStatistics", SELS_V3.YT_channelStatistics)
            .EXT_AddTo("HomePageActivities", SELS_V3.YT_activities)
            .EXT_AddTo("MyActivities", SELS_V3.YT_activities)
            .EXT_AddTo("ChannelActivities", SELS_V3.YT_activities)            
            .EXT_AddTo("VideoComments", SELS_V3.YT_comments)
            .EXT_AddTo("ChannelComments", SELS_V3.YT_comments)
            .EXT_AddTo("CommentResponses", SELS_V3.YT_commentResponses)
            ;        
    }
}
