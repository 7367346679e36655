/*
 * Builds the set of column selectors that turn a tweet's XML node into named, typed columns for
 * the TwitterConnector partial class. One static method can prefix every XPath and every column
 * name with a sub-path, so the same column set can be read from the tweet itself or from a tweet
 * object nested inside it. Plain fields are read by SelectorXPath entries that carry a data type
 * and, for dates, a format string. Entity lists (hashtags, URLs, mentions, media, symbols) are
 * read by SelectorFunction delegates that count, comma-join or take the first child value through
 * build helpers and SafeSelectNodes. Some columns carry a link or image renderer, and one is
 * tagged "Advanced".
 */
using System;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Security.Cryptography;
using System.Security;
using APIConnectorInterfaces.Tables_and_Data.Rendering;

namespace TwitterConnector
{
    public partial class TwitterConnector : APIConnectorInterfaces.APIConnectorBase
    {
        #region Specific

        /// <summary>
        /// the object returned from getTweetObjectSelectors are the basis for creating separate streams for Tweets and For Twitter Search.
        /// Here below are the selectors that are used to retrieve the data from the Tweet object. 
        /// In xPath an attribute is accessed with the '@' prefix and can be accessed even in the filter part within brackets '[]' 
        /// </summary>
        static Selector[] getTweetObjectSelectors(string xPathRootAndColPrefix = "")
        {
            // Prepended to every XPath below; left empty, each XPath is evaluated relative to the
            // node handed to the selector.
            string xGetPath = "";//for example: "status/";
            // Prepended to every column name so that columns read from a nested object do not
            // clash with the outer tweet's columns when both sets are used together.
            string xColNumPrefix = "";//for example: "status_";

            // A null or empty argument leaves both prefixes empty, which gives the base,
            // unprefixed column set.
            if (!string.IsNullOrEmpty(xPathRootAndColPrefix))
            {
                // Adds the step separator, so "status" yields "status/" and the id column is
                // selected with "status/id".
                xGetPath = xPathRootAndColPrefix + "/";
                // Column names are flat, so slashes become underscores: "retweeted_status/user"
                // gives the path prefix "retweeted_status/user/" but the name prefix
                // "retweeted_status_user_", and the id column becomes "retweeted_status_user_id".
                xColNumPrefix = xPathRootAndColPrefix.Replace("/", "_") + "_";
            }


            // A new array is built on each call, each entry pairing a source with a column name.
            // full_text is read twice, once raw under the name "text" and once URL-encoded. Count
            // columns are typed Integer, flag columns Bool, and created_at is parsed as DateTime
            // with DateTimeFormat. media_photo_count counts only media entries whose type element
            // is "photo". media_photo_urls and first_media_photo_url take media_url_https and fall
            // back to media_url when the https element is absent. first_media_photo_url returns
            // null when there are no media entries.
            return new Selector[] {  
                //Base
                new SelectorXPath() { XPath=xGetPath+"id", Name=xColNumPrefix+"id" },
                new SelectorXPath() { XPath=xGetPath+"created_at", Name=xColNumPrefix+"created_at", Type=eDataType.DateTime, FormatString=DateTimeFormat },
                new SelectorXPath() { XPath=xGetPath+"full_text", Name=xColNumPrefix+"text" },//"text" because if no settings for Full Text and just a normal tweet the full tweet is still retrieved
                new SelectorXPath(SelectorXPath.ePostProcessing.URLEncode){ XPath=xGetPath+"full_text", Name=xColNumPrefix+"text_urlEncoded" },
                new SelectorXPath() { XPath=xGetPath+"lang", Name=xColNumPrefix+"lang" },
                //note that the source for Twitter is stored as HTML and is typically a link back to the originating machines API.  So for example this column could contain: TweetDeck or TweetDeck<a href="https://tweetdeck.twitter.com" rel="nofollow">https://tweetdeck.twitter.com</a>
                new SelectorXPath() { XPath=xGetPath+"source", Name=xColNumPrefix+"source" },
                new SelectorXPath() { XPath=xGetPath+"truncated", Name=xColNumPrefix+"truncated", Tag="Advanced", Type=eDataType.Bool },
                new SelectorXPath() { XPath=xGetPath+"in_reply_to_screen_name", Name=xColNumPrefix+"in_reply_to_screen_name" },
                new SelectorXPath() { XPath=xGetPath+"in_reply_to_status_id", Name=xColNumPrefix+"in_reply_to_status_id" },
                new SelectorXPath() { XPath=xGetPath+"in_reply_to_user_id", Name=xColNumPrefix+"in_reply_to_user_id" },
                new SelectorXPath() { XPath=xGetPath+"retweet_count", Name=xColNumPrefix+"retweet_count", Type=eDataType.Integer  },
                new SelectorXPath() { XPath=xGetPath+"favorite_count", Name=xColNumPrefix+"favorite_count", Type=eDataType.Integer  },
                new SelectorXPath() { XPath=xGetPath+"retweeted", Name=xColNumPrefix+"retweeted", Type=eDataType.Bool  },
                new SelectorXPath() { XPath=xGetPath+"favorited", Name=xColNumPrefix+"favorited", Type=eDataType.Bool  },
                new SelectorXPath() { XPath=xGetPath+"possibly_sensitive", Name=xColNumPrefix+"possibly_sensitive", Type=eDataType.Bool  },
                //Entities
                new SelectorFunction() { Name=xColNumPrefix+"hashtag_count", GetValue =buildSubElementCountSelector(xGetPath+"entities/hashtags"), Type=eDataType.Integer  },
                new SelectorFunction() { Name=xColNumPrefix+"hash_tags", GetValue =buildCommaSeparatedCombinerSelector(xGetPath+"entities/hashtags", "text") },
                new SelectorFunction() { Name=xColNumPrefix+"first_hash_tag", GetValue =buildFirstValueSelector(xGetPath+"entities/hashtags", "text") },
                new SelectorFunction() { Name=xColNumPrefix+"url_count", GetValue =buildSubElementCountSelector(xGetPath+"entities/urls"), Type=eDataType.Integer  },
                new SelectorFunction() { Name=xColNumPrefix+"expanded_urls", GetValue =buildCommaSeparatedCombinerSelector(xGetPath+"entities/urls", "expanded_url") },
                new SelectorFunction() { Name=xColNumPrefix+"first_expanded_url", Renderer=LinkColumnRenderer.Global, GetValue =buildFirstValueSelector(xGetPath+"entities/urls", "expanded_url") },
                new SelectorFunction() { Name=xColNumPrefix+"user_mentions_count", GetValue =buildSubElementCountSelector(xGetPath+"entities/user_mentions"), Type=eDataType.Integer  },
                new SelectorFunction() { Name=xColNumPrefix+"user_mentions", GetValue =buildCommaSeparatedCombinerSelector(xGetPath+"entities/user_mentions", "screen_name") },
                new SelectorFunction() { Name=xColNumPrefix+"first_user_mention", GetValue =buildFirstValueSelector(xGetPath+"entities/user_mentions", "screen_name") },
                new SelectorFunction() { Name=xColNumPrefix+"media_count", GetValue =buildSubElementCountSelector(xGetPath+"entities/media"), Type=eDataType.Integer  },
                new SelectorFunction() { Name=xColNumPrefix+"media_expanded_urls", GetValue =buildCommaSeparatedCombinerSelector(xGetPath+"entities/media", "expanded_url") },
                new SelectorFunction() { Name=xColNumPrefix+"first_media_expanded_url", Renderer=LinkColumnRenderer.Global, GetValue =buildFirstValueSelector(xGetPath+"entities/media", "expanded_url") },
                new SelectorFunction() { Name=xColNumPrefix+"symbols_count", GetValue =buildSubElementCountSelector(xGetPath+"entities/symbols"), Type=eDataType.Integer  },
                new SelectorFunction() { Name=xColNumPrefix+"symbols", GetValue =buildCommaSeparatedCombinerSelector(xGetPath+"entities/symbols", "text") },
                new SelectorFunction() { Name=xColNumPrefix+"first_symbol", GetValue =buildFirstValueSelector(xGetPath+"entities/symbols", "text") },
                new SelectorFunction() { Name=xColNumPrefix+"media_photo_count", GetValue =(n,_)=> {int retval = 0; foreach(XmlNode mediaItem in n.SafeSelectNodes(xGetPath+"entities/media")) if(mediaItem["type"]!=null && mediaItem["type"].InnerText=="photo") retval++; return retval; }, Type=eDataType.Integer  },
                new SelectorFunction() { Name=xColNumPrefix+"media_photo_urls", GetValue =(n,_)=> {XmlNode[] mediaitems= n.SafeSelectNodes(xGetPath+"entities/media").ToArray(); string[] retval=new string[mediaitems.Length]; int counter=0; foreach(XmlNode mediaItem in mediaitems)  {if(mediaItem["media_url_https"]!=null) retval[counter++]=mediaItem["media_url_https"].InnerText; else retval[counter++]=mediaItem["media_url"].InnerText; } return string.Join(",", retval); } },
                new SelectorFunction() { Name=xColNumPrefix+"first_media_photo_url", Renderer=ImageColumnRenderer.Global, GetValue =(n,_)=> {XmlNode[] mediaitems= n.SafeSelectNodes(xGetPath+"entities/media").ToArray(); if(mediaitems.Length>0){XmlNode mediaItem=mediaitems[0];  if(mediaItem["media_url_https"]!=null) return mediaItem["media_url_https"].InnerText; else return mediaItem["media_url"].InnerText; } return null; } },
            };
        }
        #endregion

    }
}
