/*
 * Defines fixed column layouts that turn API response fields, picked by path, into named and typed
 * table columns, some of them drawn as images, links or shortened text. Each static list describes
 * one result shape. TableToSelector ties five of these lists to table names, so looking up a table
 * name returns its column set, while TYPE and USER_OR_PAGE can be reached only through their own
 * fields. All of this is built once, during static initialization, and the dictionary reads the
 * lists while it is being built.
 */
using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Holds only static column data and has no instance members or behaviour.
/// </summary>
class SELS_V3
{
	/// <summary>
	/// A short layout with three columns: status, id, and the nested metadata/type value, which
	/// becomes the column "type". Status gets its path through the constructor argument and has no
	/// explicit Name, unlike id.
	/// </summary>
	internal static readonly List<Selector> TYPE = new List<Selector>()
	{
		new SelectorXPath(expr_XPath:"status"){  Type = eDataType.STRING },
		new SelectorXPath(){ XPath = "id", Name = "id", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "metadata/type", Name = "type", Type = eDataType.STRING}
	};

	/// <summary>
	/// Combines page-like and user-like fields in one layout. The expr_Name argument names the
	/// nested path picture/data/url as the column "picture", which is shown through the image
	/// renderer, and link is shown through the link renderer.
	/// </summary>
	internal static readonly List<Selector> USER_OR_PAGE = new List<Selector>()
	{
		new SelectorXPath(expr_XPath:"status"){  Type = eDataType.STRING },
		new SelectorXPath(expr_XPath:"picture/data/url", expr_Name:"picture"){ Renderer = ImageColumnRenderer.Global, Type = eDataType.STRING },
		new SelectorXPath(){ XPath = "id", Name = "id" , Type = eDataType.STRING},
		new SelectorXPath(expr_XPath:"type"){  Type = eDataType.STRING },
		new SelectorXPath(expr_XPath:"link"){  Type = eDataType.STRING ,  Renderer = LinkColumnRenderer.Global },
		new SelectorXPath(expr_XPath:"name"){  Type = eDataType.STRING },
		new SelectorXPath(expr_XPath:"about"){  Type = eDataType.STRING },
		new SelectorXPath(expr_XPath:"email"){  Type = eDataType.STRING },
		new SelectorXPath(expr_XPath:"founded"){  Type = eDataType.STRING },
	};

	/// <summary>
	/// Used for the "User" table. installed is the only column in the file typed BOOL, and the
	/// nested picture URL becomes picture_url with an image renderer.
	/// </summary>
	internal static readonly List<Selector> USER_INFO = new List<Selector>()
	{
		new SelectorXPath(expr_XPath:"status"){  Type = eDataType.STRING },
		new SelectorXPath(){ XPath = "id", Name = "id" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "name", Name = "name" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "first_name", Name = "first_name" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "last_name", Name = "last_name" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "name_format", Name = "name_format" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "install_type", Name = "install_type" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "installed", Name = "installed" , Type = eDataType.BOOL },
		new SelectorXPath(){ XPath = "picture/data/url", Name = "picture_url", Renderer = ImageColumnRenderer.Global , Type =eDataType.STRING},
	};

	/// <summary>
	/// Used for the "Page" table. The source field fan_count is published as the column "likes", so
	/// renaming that column changes only the output name and not the field that is read. Both
	/// counters are typed DOUBLE, and picture_url here uses the link renderer.
	/// </summary>
	internal static readonly List<Selector> PAGE = new List<Selector>()
	{
		new SelectorXPath(expr_XPath:"status"){ Type = eDataType.STRING },
		new SelectorXPath(){ XPath = "id", Name = "id" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "about", Name = "about" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "category", Name = "category" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "company_overview", Name = "company_overview" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "description", Name = "description" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "founded", Name = "founded" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "general_info", Name = "general_info" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "link", Name = "link" ,  Renderer = LinkColumnRenderer.Global , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "mission", Name = "mission" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "name", Name = "name" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "products", Name = "products" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "username", Name = "username" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "website", Name = "website" ,  Renderer = LinkColumnRenderer.Global , Type =eDataType.STRING},
		new SelectorXPath(){ XPath = "fan_count", Name = "likes", Type = eDataType.DOUBLE},
		new SelectorXPath(){ XPath = "talking_about_count", Name = "talking_about_count", Type = eDataType.DOUBLE},
		new SelectorXPath(){ XPath = "picture/data/url", Renderer = LinkColumnRenderer.Global, Name = "picture_url" , Type =eDataType.STRING},
	};
	/// <summary>
	/// Used for the "Feed" table. message is read twice from the same path: once as it is, and once
	/// with URL_ENCODED post-processing into message_urlEncoded, and both use the 100-limit
	/// truncating renderer. The two timestamps are parsed with the timezone-aware format string.
	/// The three summary/total_count paths read the totals for likes, comments and reactions into
	/// separate DOUBLE columns.
	/// </summary>
	internal static readonly List<Selector> FEED = new List<Selector>()
	{
		new SelectorXPath(){ XPath = "id" , Name = "id", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "from/id" , Name = "from_id", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "created_time" , Name = "created_time", Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
		new SelectorXPath(){ XPath = "from/name" , Name = "from_name", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "message" , Name = "message" , Renderer = TruncateLongTextRenderer.Global_Max100, Type = eDataType.STRING},
		new SelectorXPath(SelectorXPath.ePostProcessing.URL_ENCODED){ XPath = "message" , Name = "message_urlEncoded" , Renderer = TruncateLongTextRenderer.Global_Max100, Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "picture" , Name = "picture", Renderer = ImageColumnRenderer.Global, Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "shares" , Name = "shares", Type = eDataType.DOUBLE},
		new SelectorXPath(){ XPath = "status_type" , Name = "status_type" , Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "to/data/id" , Name = "to_id", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "to/data/name" , Name = "to_name", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "updated_time" , Name = "updated_time", Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz  },
		new SelectorXPath(){ XPath = "likes/summary/total_count" , Name = "total_likes", Type = eDataType.DOUBLE},
		new SelectorXPath(){ XPath = "comments/summary/total_count" , Name = "total_comments", Type = eDataType.DOUBLE},
		new SelectorXPath(){ XPath = "reactions/summary/total_count" , Name = "total_reactions", Type = eDataType.DOUBLE},
	};
	/// <summary>
	/// Used for the "CommentsForItem" table. Here only the URL-encoded copy of message has the
	/// truncating renderer, while the plain message column has no renderer.
	/// </summary>
	internal static readonly List<Selector> COMMENTSFORITEM = new List<Selector>()
	{
		new SelectorXPath(){ XPath = "id" , Name = "id", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "created_time" , Name = "created_time", Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
		new SelectorXPath(){ XPath = "message" , Name = "message", Type = eDataType.STRING},
		new SelectorXPath(SelectorXPath.ePostProcessing.URL_ENCODED){ XPath = "message" , Name = "message_urlEncoded", Renderer = TruncateLongTextRenderer.Global_Max100, Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "comment_count" , Name = "comment_count", Type = eDataType.DOUBLE},
		new SelectorXPath(){ XPath = "like_count" , Name = "like_count", Type = eDataType.DOUBLE},
	};
	/// <summary>
	/// Used for the "CommentsAndRepliesForItem" table. It matches COMMENTSFORITEM apart from
	/// parent/id, which becomes parent_id and lets a reply row be linked to the comment it answers.
	/// </summary>
	internal static readonly List<Selector> COMMENTS_AND_REPLIES_FOR_ITEM = new List<Selector>()
	{
		new SelectorXPath(){ XPath = "id" , Name = "id", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "created_time" , Name = "created_time", Type = eDataType.DATE_TIME, FormatString = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz },
		new SelectorXPath(){ XPath = "message" , Name = "message", Type = eDataType.STRING},
		new SelectorXPath(SelectorXPath.ePostProcessing.URL_ENCODED){ XPath = "message" , Name = "message_urlEncoded" , Renderer = TruncateLongTextRenderer.Global_Max100, Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "parent/id" , Name = "parent_id", Type = eDataType.STRING},
		new SelectorXPath(){ XPath = "comment_count" , Name = "comment_count", Type = eDataType.DOUBLE},
		new SelectorXPath(){ XPath = "like_count" , Name = "like_count", Type = eDataType.DOUBLE},
	};

	/// <summary>
	/// Maps table names to column layouts through chained EXT_AddTo calls, and the keys must match
	/// the table names that callers look up. This initializer has to stay below the lists it reads,
	/// because static field initializers run in textual order and a list declared later would still
	/// be null here. Unlike the lists, this field is not readonly. Adding a table means declaring a
	/// new list above and adding one more EXT_AddTo entry here.
	/// </summary>
	internal static Dictionary<string, List<Selector>> TableToSelector = new Dictionary<string, List<Selector>>().EXT_AddTo("User", USER_INFO)
																					.EXT_AddTo("Page", PAGE)
																					.EXT_AddTo("Feed", FEED)
																					.EXT_AddTo("CommentsForItem", COMMENTSFORITEM)
																					.EXT_AddTo("CommentsAndRepliesForItem", COMMENTS_AND_REPLIES_FOR_ITEM);
}
