/*
 * Builds the XPath column selectors that flatten Twitter status objects into table columns,
 * gathers them into the selector lists for retweets of me, the user timeline and mentions, and
 * requests the user timeline. Each selector helper takes an optional prefix and uses it twice: as
 * a path segment in front of every XPath, and with slashes turned into underscores as a
 * column-name prefix. This lets the same field set be reused for nested objects such as
 * retweeted_status. The init lookup methods append to shared static lists, and each call adds the
 * arrays again rather than replacing what is there. writeUserTimelineTable builds the query and a
 * retry strategy, then hands paging and table output to processTimeLine with the user timeline
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;

// ReSharper disable once CheckNamespace
namespace TwitterConnector {
	public partial class TwitterConnector : APIConnectorBase {
		#region Selector methods

		#region User selectors
		/// <summary>
		/// With prefix "retweeted_status/user", the id selector gets XPath
		/// "retweeted_status/user/id" and column "retweeted_status_user_id". With prefix "user", it
		/// gets "user/id" and "user_id".
		/// </summary>
		private static Selector[] getUserSelectors(string xPathRootAndColPrefix) {
			// "user", when using the XPath root, should have no trailing /
			string xPathRootAndPathSep = "";
			string xPathRootUnderscore = "";
			if (!string.IsNullOrEmpty(xPathRootAndColPrefix)) {
				xPathRootAndPathSep = xPathRootAndColPrefix + "/";
				xPathRootUnderscore = xPathRootAndColPrefix.Replace("/","_") + "_";
			}
			else {
				xPathRootAndPathSep = "";
				// Unlike the other helpers, an empty or null prefix still names columns "user_…".
				// A root-level user object therefore yields the same column names as the
				// "user"-prefixed form, while its XPaths stay unprefixed, e.g. "id".
				xPathRootUnderscore = "user_";
			}
			// Array order sets column order. Untagged selectors are the basic columns and
			// "Advanced" marks the rest. Bool, Int and DateTime types are parsed by the selector,
			// with created_at read through DateTimeFormat. The profile_image_url column reads the
			// profile_image_url_https element and renders it as an image.
			return new Selector[] {
				new SelectorXPath {XPath = xPathRootAndPathSep + "id", Name = xPathRootUnderscore + "id"},
				new SelectorXPath {XPath = xPathRootAndPathSep + "name", Name = xPathRootUnderscore + "name"},
				new SelectorXPath {XPath = xPathRootAndPathSep + "screen_name", Name = xPathRootUnderscore + "screen_name"},
				new SelectorXPath {XPath = xPathRootAndPathSep + "location", Name = xPathRootUnderscore + "location"},
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "profile_image_url_https",
					  Renderer = ImageColumnRenderer.Global,
					  Name = xPathRootUnderscore + "profile_image_url"
				  },
				new SelectorXPath {XPath = xPathRootAndPathSep + "description", Name = xPathRootUnderscore + "description", Tag = "Advanced"},
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "url",
					  Name = xPathRootUnderscore + "url",
					  Renderer = LinkColumnRenderer.Global,
					  Tag = "Advanced"
				  },
				new SelectorXPath {XPath = xPathRootAndPathSep + "geo_enabled", Name = xPathRootUnderscore + "geo_enabled", Type = eDataType.Bool},
				new SelectorXPath {XPath = xPathRootAndPathSep + "protected", Name = xPathRootUnderscore + "protected", Type = eDataType.Bool},
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "followers_count",
					  Name = xPathRootUnderscore + "followers_count",
					  Type = eDataType.Int
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "friends_count",
					  Name = xPathRootUnderscore + "friends_count",
					  Type = eDataType.Int
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "listed_count",
					  Name = xPathRootUnderscore + "listed_count",
					  Type = eDataType.Int
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "favourites_count",
					  Name = xPathRootUnderscore + "favourites_count",
					  Type = eDataType.Int
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "statuses_count",
					  Name = xPathRootUnderscore + "statuses_count",
					  Type = eDataType.Int
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "created_at",
					  Name = xPathRootUnderscore + "created_at",
					  Type = eDataType.DateTime,
					  FormatString = DateTimeFormat
				  },
				new SelectorXPath {XPath = xPathRootAndPathSep + "utc_offset", Name = xPathRootUnderscore + "utc_offset"},
				new SelectorXPath {XPath = xPathRootAndPathSep + "time_zone", Name = xPathRootUnderscore + "time_zone"},
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "verified",
					  Name = xPathRootUnderscore + "verified",
					  Type = eDataType.Bool
				  },
				new SelectorXPath {XPath = xPathRootAndPathSep + "lang", Name = xPathRootUnderscore + "lang"},
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "follow_request_sent",
					  Name = xPathRootUnderscore + "follow_request_sent", Tag = "Advanced",
					  Type = eDataType.Bool
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "is_translator",
					  Name = xPathRootUnderscore + "is_translator", Tag = "Advanced",
					  Type = eDataType.Bool
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "following",
					  Name = xPathRootUnderscore + "following", Tag = "Advanced",
					  Type = eDataType.Bool
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "notifications",
					  Name = xPathRootUnderscore + "notifications", Tag = "Advanced"
				  },
			  };
		}
		#endregion

		#region Place selectors
		/// <summary>
		/// Every place column is tagged "Advanced". With an empty prefix, the first selector reads
		/// "place/id" into column "place_id". With "retweeted_status" it reads
		/// "retweeted_status/place/id" into "retweeted_status_place_id".
		/// </summary>
		private static Selector[] getPlaceSelectors(string xPathRootAndColPrefix = "") {
			string xPathRootAndPathSep = "";
			string xPathRootUnderscore = "";
			if (!string.IsNullOrEmpty(xPathRootAndColPrefix)) {
				xPathRootAndPathSep = xPathRootAndColPrefix + "/";
				xPathRootUnderscore = xPathRootAndColPrefix.Replace("/","_") + "_";
			}
			return new Selector[] {
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/id", Name = xPathRootUnderscore + "place_id",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/url", Name = xPathRootUnderscore + "place_url",
					  Renderer = LinkColumnRenderer.Global,
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/place_type", Name = xPathRootUnderscore + "place_place_type",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/name", Name = xPathRootUnderscore + "place_name",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/full_name",
					  Name = xPathRootUnderscore + "place_full_name",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/country_code",
					  Name = xPathRootUnderscore + "place_country_code",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/country",
					  Name = xPathRootUnderscore + "place_country",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/bounding_box/type",
					  Name = xPathRootUnderscore + "place_bounding_box_type", Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "place/attributes",
					  Name = xPathRootUnderscore + "place_attributes",
					  Tag = "Advanced"
				  }
			};
		}
		#endregion

		#region Geo selectors
		private static Selector[] getGeoSelectorsSelectors(string xPathRootAndColPrefix = "") {
			string xPathRootAndPathSep = "";
			string xPathRootUnderscore = "";
			if (!string.IsNullOrEmpty(xPathRootAndColPrefix)) {
				xPathRootAndPathSep = xPathRootAndColPrefix + "/";
				xPathRootUnderscore = xPathRootAndColPrefix.Replace("/","_") + "_";
			}
			return new Selector[] {
				new SelectorXPath {
					  // XPath positions are 1-based, so coordinates[1] is the first array element,
					  // taken here as latitude, and coordinates[2] is the second, taken as
					  // longitude.
					  XPath = xPathRootAndPathSep + "geo/type", Name = xPathRootUnderscore + "geo_type",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "geo/coordinates[1]", Name = xPathRootUnderscore + "geo_latitude",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "geo/coordinates[2]",
					  Name = xPathRootUnderscore + "geo_longitude",
					  Tag = "Advanced"
				  }
			};
		}
		#endregion

		#region Coordinates selectors
		private static Selector[] getCoordSelectorsSelectors(string xPathRootAndColPrefix = "") {
			string xPathRootAndPathSep = "";
			string xPathRootUnderscore = "";
			if (!string.IsNullOrEmpty(xPathRootAndColPrefix)) {
				xPathRootAndPathSep = xPathRootAndColPrefix + "/";
				xPathRootUnderscore = xPathRootAndColPrefix.Replace("/","_") + "_";
			}
			return new Selector[] {
				new SelectorXPath {
					  // The coordinates array is read in the opposite order from geo: element [2]
					  // becomes the latitude column and element [1] the longitude column.
					  XPath = xPathRootAndPathSep + "coordinates/type",
					  Name = xPathRootUnderscore + "coordinates_type",
					  Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "coordinates/coordinates[2]",
					  Name = xPathRootUnderscore + "coordinates_latitude", Tag = "Advanced"
				  },
				new SelectorXPath {
					  XPath = xPathRootAndPathSep + "coordinates/coordinates[1]",
					  Name = xPathRootUnderscore + "coordinates_longitude",
					  Tag = "Advanced"
				  }
			};
		}
		#endregion
		#endregion

		#region Lookup lists methods
		/// <summary>
		/// Columns here start with the tweet author's fields, then the tweet, place, geo and
		/// coordinates fields. No retweeted_status columns are added.
		/// </summary>
		private static void initRetweetsOfMeLookup() {
			SELS_RetweetsOfMe.AddRange(getUserSelectors("user"));
			SELS_RetweetsOfMe.AddRange(getTweetObjectSelectors(""));
			SELS_RetweetsOfMe.AddRange(getPlaceSelectors(""));
			SELS_RetweetsOfMe.AddRange(getGeoSelectorsSelectors(""));
			SELS_RetweetsOfMe.AddRange(getCoordSelectorsSelectors(""));
		}
		/// <summary>
		/// Tweet fields come first here, so the column order differs from the retweets-of-me list
		/// even though the top-level field set is the same.
		/// </summary>
		private static void initUserTimelineLookup() {
			SELS_UserTimeline.AddRange(getTweetObjectSelectors(""));
			SELS_UserTimeline.AddRange(getUserSelectors("user"));
			SELS_UserTimeline.AddRange(getPlaceSelectors(""));
			SELS_UserTimeline.AddRange(getGeoSelectorsSelectors(""));
			SELS_UserTimeline.AddRange(getCoordSelectorsSelectors(""));

			// The second block repeats every group for the embedded retweet. Its user prefix
			// "retweeted_status/user" yields column names like
			// "retweeted_status_user_screen_name", which stay distinct from the top-level "user_…"
			// columns.
			SELS_UserTimeline.AddRange(getTweetObjectSelectors("retweeted_status"));
			SELS_UserTimeline.AddRange(getUserSelectors("retweeted_status/user"));
			SELS_UserTimeline.AddRange(getPlaceSelectors("retweeted_status"));
			SELS_UserTimeline.AddRange(getGeoSelectorsSelectors("retweeted_status"));
			SELS_UserTimeline.AddRange(getCoordSelectorsSelectors("retweeted_status"));
		}

		/// <summary>
		/// Sends the user timeline query and writes one row per returned status into the
		/// "UserTimeline" table, using SELS_UserTimeline for columns.
		/// </summary>
		private void writeUserTimelineTable(RequestPackage r, Inputs i, int pageSize) {
			string uri = "https://api.twitter.com/1.1/statuses/user_timeline.json";
			IDictionary<string, string> query = new Dictionary<string, string>();
			// screen_name takes precedence, so when both inputs are set, userId is ignored. With
			// neither set, the method throws before any request is made.
			if (!string.IsNullOrEmpty(i.userName)) {
				query.Add("screen_name", i.userName);
			}
			else if (!string.IsNullOrEmpty(i.userId)) {
				query.Add("user_id", i.userId);
			}
			else {
				throw new APIConnectorException("No screen_name or user_id parameter passed.",this);
			}
			// Retweets are requested so the retweeted_status selectors have data to read. count
			// asks for pageSize statuses per page.
			query.Add("include_rts", "true");
			query.Add("count", pageSize.ToString());
			// The callback decides whether a failed request is retried. Errors whose message
			// contains "404" are not retried. Any other error waits two seconds on the calling
			// thread and returns true to retry.
			SimpleRetryWebRequestStrategy strategy = new SimpleRetryWebRequestStrategy(
				ex => {
					if (ex.Message.Contains("404")) {
						return false;
					}
					System.Threading.Thread.Sleep(2000);
					return true;
				}
			);
			// The total row limit is pages times page size. For example, maxNumUserTimelinePages 5
			// with pageSize 200 caps the table at 1000 statuses across at most 5 pages.
			processTimeLine(r, "UserTimeline", uri, query, i.maxNumUserTimelinePages * pageSize, i, SELS_UserTimeline, i.maxNumUserTimelinePages, strategy);
		}
		/// <summary>
		/// Uses the same top-level groups, in the same order, as the first half of the user
		/// timeline list, with no retweeted_status columns.
		/// </summary>
		private static void initMentionsLookup() {
			SELS_Mentions.AddRange(getTweetObjectSelectors(""));
			SELS_Mentions.AddRange(getUserSelectors("user"));
			SELS_Mentions.AddRange(getPlaceSelectors(""));
			SELS_Mentions.AddRange(getGeoSelectorsSelectors(""));
			SELS_Mentions.AddRange(getCoordSelectorsSelectors(""));
		}
		#endregion
	}
}
