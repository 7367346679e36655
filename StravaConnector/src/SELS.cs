/*
 * Declares, for each table the connector serves, an ordered list of selectors that turns one XML
 * record node into named, typed column values. Most selectors are XPath paths read relative to the
 * record node. Nested paths such as segment/id are exposed as underscore-joined column names. A
 * few are function selectors that compute a value from the node, for coordinate pairs and for id
 * lists. TableToSelector ties table names to these lists, so a caller looks up a table's list and
 * applies each selector to each record node. The two private helpers back the function selectors
 * and return an empty string when the source data is absent.
 */
using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace StravaConnector
{
    #region SELS
    /// <summary>
    /// Holds only static data and helpers. Static field initializers run in textual order, so every
    /// selector list below exists before TableToSelector at the end reads them.
    /// </summary>
    internal class SELS
    {
        #region CONSTANTS
        /// <summary>
        /// Timestamp pattern shared by every DATE_TIME selector that reads a full date and time. It
        /// must stay declared above the selector lists. Static initializers run in textual order,
        /// so a list declared earlier would capture null as its FormatString.
        /// </summary>
        private static readonly string DateTimeFormat = FormatStrings.DATE_TIME_FORMAT_STRING_WITH_ZERO_OFFSET;
        /// <summary>
        /// Date-only pattern, for example "2021-03-14". Only the athlete_segment_stats_pr_date
        /// column in DetailedSegments uses it; every other date column uses DateTimeFormat.
        /// </summary>
        private static readonly string DateFormat = "yyyy-MM-dd";
        #endregion

        #region SELECTORS

        #region Athlete
        /// <summary>
        /// Athlete profile columns. The record's id element is renamed to athlete_id; the other
        /// XPath entries read direct children under their own names. The last three are function
        /// selectors that take every clubs, bikes or shoes child element and join their id children
        /// into one comma-separated string. For example, two clubs elements with ids 12 and 34 give
        /// "12,34", and an athlete with none gives "". These lambdas ignore their second argument.
        /// </summary>
        internal static readonly List<Selector> Athlete = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "athlete_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "firstname", Name = "firstname", Type = eDataType.STRING },
            new SelectorXPath { XPath = "lastname", Name = "lastname", Type = eDataType.STRING },
            new SelectorXPath { XPath = "city", Name = "city", Type = eDataType.STRING },
            new SelectorXPath { XPath = "state", Name = "state", Type = eDataType.STRING },
            new SelectorXPath { XPath = "country", Name = "country", Type = eDataType.STRING },
            new SelectorXPath { XPath = "sex", Name = "sex", Type = eDataType.STRING },
            new SelectorXPath { XPath = "summit", Name = "summit", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE_TIME, FormatString =  DateTimeFormat },
            new SelectorXPath { XPath = "updated_at", Name = "updated_at", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "follower_count", Name = "follower_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "friend_count", Name = "friend_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "weight", Name = "weight", Type = eDataType.DOUBLE },
            new SelectorFunction
            {
                Name = "clubs_ids",
                GetValue = (n,_) => FlattenXmlNodeList(n.SafeSelectNodes("clubs"), "id"),
                Type = eDataType.STRING
            },
            new SelectorFunction {
                Name = "bikes_ids",
                GetValue = (n,_) => FlattenXmlNodeList(n.SafeSelectNodes("bikes"), "id"),
                Type = eDataType.STRING
            },
            new SelectorFunction
            {
                Name = "shoes_ids",
                GetValue = (n,_) => FlattenXmlNodeList(n.SafeSelectNodes("shoes"), "id"),
                Type = eDataType.STRING
            },
        };
        #endregion Athlete

        #region Gear
        /// <summary>
        /// Gear columns, read from direct children of one gear node. The element named id is
        /// exposed as gear_id, and distance is parsed as a double.
        /// </summary>
        internal static readonly List<Selector> Gear = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "gear_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "primary", Name = "primary", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "distance", Name = "distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "brand_name", Name = "brand_name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "model_name", Name = "model_name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "description", Name = "description", Type = eDataType.STRING },
        };
        #endregion Gear

        #region Stats
        /// <summary>
        /// Athlete totals columns; the record's id is exposed as athlete_id. A slash path reaches
        /// into a nested group, so recent_ride_totals/count reads the count child of
        /// recent_ride_totals and becomes recent_ride_totals_count. The count, distance and
        /// elevation_gain trio repeats for the recent, ytd and all groups, for rides and then for
        /// runs. achievement_count is read only from the two recent groups.
        /// </summary>
        internal static readonly List<Selector> Stats = new List<Selector>
        {

            new SelectorXPath { XPath = "id", Name = "athlete_id", Type = eDataType.STRING },

            new SelectorXPath { XPath = "biggest_ride_distance", Name = "biggest_ride_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "biggest_climb_elevation_gain", Name = "biggest_climb_elevation_gain", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "recent_ride_totals/count", Name = "recent_ride_totals_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "recent_ride_totals/distance", Name = "recent_ride_totals_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "recent_ride_totals/elevation_gain", Name = "recent_ride_totals_elevation_gain", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "recent_ride_totals/achievement_count", Name = "recent_ride_totals_achievement_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "ytd_ride_totals/count", Name = "ytd_ride_totals_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "ytd_ride_totals/distance", Name = "ytd_ride_totals_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "ytd_ride_totals/elevation_gain", Name = "ytd_ride_totals_elevation_gain", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "all_ride_totals/count", Name = "all_ride_totals_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "all_ride_totals/distance", Name = "all_ride_totals_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "all_ride_totals/elevation_gain", Name = "all_ride_totals_elevation_gain", Type = eDataType.DOUBLE },

            new SelectorXPath { XPath = "recent_run_totals/count", Name = "recent_run_totals_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "recent_run_totals/distance", Name = "recent_run_totals_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "recent_run_totals/elevation_gain", Name = "recent_run_totals_elevation_gain", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "recent_run_totals/achievement_count", Name = "recent_run_totals_achievement_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "ytd_run_totals/count", Name = "ytd_run_totals_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "ytd_run_totals/distance", Name = "ytd_run_totals_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "ytd_run_totals/elevation_gain", Name = "ytd_run_totals_elevation_gain", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "all_run_totals/count", Name = "all_run_totals_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "all_run_totals/distance", Name = "all_run_totals_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "all_run_totals/elevation_gain", Name = "all_run_totals_elevation_gain", Type = eDataType.DOUBLE },
        };
        #endregion Stats

        #region KOMs
        /// <summary>
        /// KOMs columns. Each record carries nested athlete and segment elements, whose fields are
        /// exposed as athlete_id and segment_* columns beside the effort's own values. The record's
        /// id becomes kom_id. elapsed_time, moving_time and kom_rank are integer columns, and both
        /// start dates use the shared timestamp pattern.
        /// </summary>
        internal static readonly List<Selector> KOMs = new List<Selector>
        {
            new SelectorXPath { XPath = "athlete/id", Name = "athlete_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "id", Name = "kom_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "elapsed_time", Name = "elapsed_time", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "moving_time", Name = "moving_time", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "start_date", Name = "start_date", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat},
            new SelectorXPath { XPath = "start_date_local", Name = "start_date_local", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "distance", Name = "distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "segment/id", Name = "segment_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "segment/name", Name = "segment_name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "segment/activity_type", Name = "segment_activity_type", Type = eDataType.STRING },
            new SelectorXPath { XPath = "segment/distance", Name = "segment_distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "segment/average_grade", Name = "segment_average_grade", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "segment/maximum_grade", Name = "segment_maximum_grade", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "segment/city", Name = "segment_city", Type = eDataType.STRING },
            new SelectorXPath { XPath = "segment/state", Name = "segment_state", Type = eDataType.STRING },
            new SelectorXPath { XPath = "segment/country", Name = "segment_country", Type = eDataType.STRING },
            new SelectorXPath { XPath = "segment/hazardous", Name = "segment_hazardous", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "kom_rank", Name = "kom_rank", Type = eDataType.DIGIT },
        };
        #endregion KOMs

        #region Activities
        /// <summary>
        /// Activity columns. Coordinates arrive as repeated start_latlng and end_latlng elements,
        /// so each pair becomes two DECIMAL columns through GetCoordinates. XPath positions start
        /// at 1: start_latlng[1] picks the first such element, exposed as start_latitude, and [2]
        /// the second, exposed as start_longitude. An activity without coordinates yields "" for
        /// all four columns rather than failing. map/id is exported as route_id.
        /// </summary>
        internal static readonly List<Selector> Activities = new List<Selector>
        {
            new SelectorXPath { XPath = "athlete/id", Name = "athlete_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "gear_id", Name = "gear_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "id", Name = "activity_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "distance", Name = "distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "moving_time", Name = "moving_time", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "elapsed_time", Name = "elapsed_time", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "total_elevation_gain", Name = "total_elevation_gain", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "elev_high", Name = "elev_high", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "elev_low", Name = "elev_low", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.STRING },
            new SelectorXPath { XPath = "start_date", Name = "start_date", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "start_date_local", Name = "start_date_local", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "timezone", Name = "timezone", Type = eDataType.STRING },
            new SelectorFunction("start_latitude") { GetValue = GetCoordinates("start_latlng[1]"), Type = eDataType.DECIMAL },
            new SelectorFunction("start_longitude") { GetValue = GetCoordinates("start_latlng[2]"), Type = eDataType.DECIMAL },
            new SelectorFunction("end_latitude") { GetValue = GetCoordinates("end_latlng[1]"), Type = eDataType.DECIMAL },
            new SelectorFunction("end_longitude") { GetValue = GetCoordinates("end_latlng[2]"), Type = eDataType.DECIMAL },
            new SelectorXPath { XPath = "achievement_count", Name = "achievement_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "kudos_count", Name = "kudos_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "comment_count", Name = "comment_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "athlete_count", Name = "athlete_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "photo_count", Name = "photo_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "total_photo_count", Name = "total_photo_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "map/id", Name = "route_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "trainer", Name = "trainer", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "commute", Name = "commute", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "manual", Name = "manual", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "private", Name = "private", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "flagged", Name = "flagged", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "workout_type", Name = "workout_type", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "average_speed", Name = "average_speed", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "max_speed", Name = "max_speed", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "has_kudoed", Name = "has_kudoed", Type = eDataType.BOOLEAN }
        };
        #endregion Activities

        #region ListRoutes
        /// <summary>
        /// Route list columns. The route's own id becomes route_id, while map/id is kept separately
        /// as map_id. athlete/id is read from the nested athlete element, and type is read as an
        /// integer in this table.
        /// </summary>
        internal static readonly List<Selector> ListRoutes = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "route_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "athlete/id", Name = "athlete_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "description", Name = "description", Type = eDataType.STRING },
            new SelectorXPath { XPath = "distance", Name = "distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "elevation_gain", Name = "elevation_gain", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "map/id", Name = "map_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "name", Name = "name", Type = eDataType.STRING },
            new SelectorXPath { XPath = "private", Name = "private", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "starred", Name = "starred", Type = eDataType.BOOLEAN },
            new SelectorXPath { XPath = "type", Name = "type", Type = eDataType.DIGIT },
        };
        #endregion ListRoutes

        #region Segments
        /// <summary>
        /// Summary segment columns, registered under both RouteSegments and ListStarredSegments in
        /// TableToSelector. Entries use constructor arguments rather than initializers. The
        /// two-string form pairs the column name segment_id with the id element, matching how the
        /// other lists rename id. The one-string entries keep the element's own name. Coordinates
        /// here are plain DOUBLE children, unlike the split latlng elements handled in Activities.
        /// </summary>
        internal static readonly List<Selector> Segments = new List<Selector>
        {
            new SelectorXPath("segment_id", "id") { Type = eDataType.STRING },
            new SelectorXPath("name") { Type = eDataType.STRING },
            new SelectorXPath("activity_type") { Type = eDataType.STRING },
            new SelectorXPath("distance") { Type = eDataType.DOUBLE },
            new SelectorXPath("average_grade") { Type = eDataType.DOUBLE },
            new SelectorXPath("maximum_grade") { Type = eDataType.DOUBLE },
            new SelectorXPath("elevation_high") { Type = eDataType.DOUBLE },
            new SelectorXPath("elevation_low") { Type = eDataType.DOUBLE },
            new SelectorXPath("start_latitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("start_longitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("end_latitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("end_longitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("climb_category") { Type = eDataType.DIGIT },
            new SelectorXPath("city") { Type = eDataType.STRING },
            new SelectorXPath("state") { Type = eDataType.STRING },
            new SelectorXPath("country") { Type = eDataType.STRING },
            new SelectorXPath("private") { Type = eDataType.BOOLEAN },
            new SelectorXPath("hazardous") { Type = eDataType.BOOLEAN },
            new SelectorXPath("starred") { Type = eDataType.BOOLEAN },
        };
        #endregion Segments

        #region DetailedSegments
        /// <summary>
        /// Detailed segment columns. The first nineteen entries repeat Segments in the same order,
        /// then totals and counters follow. The nested athlete_segment_stats and local_legend
        /// groups are exposed as prefixed columns. This is a separate copy, so a change to a shared
        /// column has to be made in both lists. pr_date is parsed with DateFormat, not the
        /// timestamp pattern.
        /// </summary>
        internal static readonly List<Selector> DetailedSegments = new List<Selector>
        {
            new SelectorXPath("segment_id", "id") { Type = eDataType.STRING },
            new SelectorXPath("name") { Type = eDataType.STRING },
            new SelectorXPath("activity_type") { Type = eDataType.STRING },
            new SelectorXPath("distance") { Type = eDataType.DOUBLE },
            new SelectorXPath("average_grade") { Type = eDataType.DOUBLE },
            new SelectorXPath("maximum_grade") { Type = eDataType.DOUBLE },
            new SelectorXPath("elevation_high") { Type = eDataType.DOUBLE },
            new SelectorXPath("elevation_low") { Type = eDataType.DOUBLE },
            new SelectorXPath("start_latitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("start_longitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("end_latitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("end_longitude") { Type = eDataType.DOUBLE },
            new SelectorXPath("climb_category") { Type = eDataType.DIGIT },
            new SelectorXPath("city") { Type = eDataType.STRING },
            new SelectorXPath("state") { Type = eDataType.STRING },
            new SelectorXPath("country") { Type = eDataType.STRING },
            new SelectorXPath("private") { Type = eDataType.BOOLEAN },
            new SelectorXPath("hazardous") { Type = eDataType.BOOLEAN },
            new SelectorXPath("starred") { Type = eDataType.BOOLEAN },
            new SelectorXPath("total_elevation_gain") { Type = eDataType.DOUBLE },
            new SelectorXPath("effort_count") { Type = eDataType.DIGIT },
            new SelectorXPath("athlete_count") { Type = eDataType.DIGIT },
            new SelectorXPath("star_count") { Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "athlete_segment_stats/pr_elapsed_time", Name = "athlete_segment_stats_pr_elapsed_time", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "athlete_segment_stats/pr_date", Name = "athlete_segment_stats_pr_date", Type = eDataType.DATE_TIME, FormatString = DateFormat },
            new SelectorXPath { XPath = "athlete_segment_stats/pr_activity_id", Name = "athlete_segment_stats_pr_activity_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "athlete_segment_stats/effort_count", Name = "athlete_segment_stats_effort_count", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "local_legend/athlete_id", Name = "local_legend_athlete_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "local_legend/title", Name = "local_legend_title", Type = eDataType.STRING },
            new SelectorXPath { XPath = "local_legend/effort_description", Name = "local_legend_effort_description", Type = eDataType.STRING },
            new SelectorXPath { XPath = "local_legend/effort_count", Name = "local_legend_effort_count", Type = eDataType.DIGIT },
        };
        #endregion DetailedSegments

        #region SegmentEfforts
        /// <summary>
        /// Segment effort columns. The effort's id becomes effort_id, and the ids of the nested
        /// activity and athlete elements become activity_id and athlete_id. achievements/type and
        /// achievements/rank are both read as strings, while pr_rank and kom_rank are integers.
        /// </summary>
        internal static readonly List<Selector> SegmentEfforts = new List<Selector>
        {
            new SelectorXPath { XPath = "id", Name = "effort_id", Type = eDataType.STRING },
            new SelectorXPath("name") { Type = eDataType.STRING },
            new SelectorXPath { XPath = "activity/id", Name = "activity_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "athlete/id", Name = "athlete_id", Type = eDataType.STRING },
            new SelectorXPath { XPath = "elapsed_time", Name = "elapsed_time", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "moving_time", Name = "moving_time", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "start_date", Name = "start_date", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "start_date_local", Name = "start_date_local", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat },
            new SelectorXPath { XPath = "distance", Name = "distance", Type = eDataType.DOUBLE },
            new SelectorXPath { XPath = "pr_rank", Name = "pr_rank", Type = eDataType.DIGIT },
            new SelectorXPath { XPath = "achievements/type", Name = "achievements_type", Type = eDataType.STRING },
            new SelectorXPath { XPath = "achievements/rank", Name = "achievements_rank", Type = eDataType.STRING },
            new SelectorXPath { XPath = "kom_rank", Name = "kom_rank", Type = eDataType.DIGIT },
        };
        #endregion SegmentEfforts

        #region Clubs
        /// <summary>
        /// Club columns, registered in TableToSelector under the key ListClubs rather than Clubs. A
        /// lookup by this field's own name therefore finds nothing. The record's id is exposed as
        /// club_id.
        /// </summary>
        internal static readonly List<Selector> Clubs = new List<Selector>
        {
            new SelectorXPath("club_id", "id") { Type = eDataType.STRING },
            new SelectorXPath("name") { Type = eDataType.STRING },
            new SelectorXPath("sport_type") { Type = eDataType.STRING },
            new SelectorXPath("city") { Type = eDataType.STRING },
            new SelectorXPath("state") { Type = eDataType.STRING },
            new SelectorXPath("country") { Type = eDataType.STRING },
            new SelectorXPath("private") { Type = eDataType.BOOLEAN },
            new SelectorXPath("member_count") { Type = eDataType.DIGIT },
            new SelectorXPath("featured") { Type = eDataType.BOOLEAN },
            new SelectorXPath("verified") { Type = eDataType.BOOLEAN },
            new SelectorXPath("url") { Type = eDataType.STRING },
        };
        #endregion Clubs

        #region ClubActivities
        /// <summary>
        /// Activities seen through a club. The athlete is identified only by firstname and lastname
        /// from the nested athlete element, and no id column is read. moving_time and elapsed_time
        /// are typed DOUBLE here, unlike the integer timing columns in Activities.
        /// </summary>
        internal static readonly List<Selector> ClubActivities = new List<Selector>
        {
            new SelectorXPath { XPath = "athlete/firstname", Name = "firstname", Type = eDataType.STRING },
            new SelectorXPath { XPath = "athlete/lastname", Name = "lastname", Type = eDataType.STRING },
            new SelectorXPath("name") { Type = eDataType.STRING },
            new SelectorXPath("distance") { Type = eDataType.DOUBLE },
            new SelectorXPath("moving_time") { Type = eDataType.DOUBLE },
            new SelectorXPath("elapsed_time") { Type = eDataType.DOUBLE },
            new SelectorXPath("total_elevation_gain") { Type = eDataType.DOUBLE },
            new SelectorXPath("type") { Type = eDataType.STRING },
            new SelectorXPath("workout_type") { Type = eDataType.DIGIT },
        };
        #endregion ClubActivities

        #region ClubMembers
        /// <summary>
        /// Club member columns, read from direct children of each member node. admin and owner are
        /// parsed as booleans, and membership is kept as text.
        /// </summary>
        internal static readonly List<Selector> ClubMembers = new List<Selector>
        {
            new SelectorXPath("firstname") { Type = eDataType.STRING },
            new SelectorXPath("lastname") { Type = eDataType.STRING },
            new SelectorXPath("membership") { Type = eDataType.STRING },
            new SelectorXPath("admin") { Type = eDataType.BOOLEAN },
            new SelectorXPath("owner") { Type = eDataType.BOOLEAN }
        };
        #endregion ClubMembers

        #endregion SELECTORS

        #region TABLE TO SELECTOR MAP
        /// <summary>
        /// Maps each table name to the selector list that extracts its columns; callers look up a
        /// table here. Most keys come from nameof, so renaming a list field renames its table key
        /// with it. The literal keys ListClubs, RouteSegments, ListStarredSegments and GetSegment
        /// do not follow renames. Segments is added under two keys, so both share one list
        /// instance. The calls are chained, so the map is built in a single expression after all
        /// lists exist.
        /// </summary>
        internal static IReadOnlyDictionary<string, List<Selector>> TableToSelector = new Dictionary<string, List<Selector>>()
            .EXT_AddTo(nameof(Stats), Stats)
            .EXT_AddTo(nameof(Activities), Activities)
            .EXT_AddTo(nameof(Athlete), Athlete)
            .EXT_AddTo(nameof(KOMs), KOMs)
            .EXT_AddTo("ListClubs", Clubs)
            .EXT_AddTo(nameof(ClubActivities), ClubActivities)
            .EXT_AddTo(nameof(ClubMembers), ClubMembers)
            .EXT_AddTo(nameof(Gear), Gear)
            .EXT_AddTo(nameof(ListRoutes), ListRoutes)
            .EXT_AddTo("RouteSegments", Segments)
            .EXT_AddTo("ListStarredSegments", Segments)
            .EXT_AddTo("GetSegment", DetailedSegments)
            .EXT_AddTo(nameof(SegmentEfforts), SegmentEfforts);
        #endregion TABLES

        #region HELPER METHODS
        /// <summary>
        /// Builds a function selector that reads one coordinate. The XPath in coordinates is
        /// evaluated against the record node each time the selector runs, not when the list is
        /// built. The result is the matched element's text, or "" when the element is missing or
        /// empty.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> GetCoordinates(string coordinates)
        {
            // The lambda captures coordinates, so each call to GetCoordinates yields an
            // independent selector bound to its own path.
            return (XmlNode xmlNode, XmlNamespaceManager nsm) =>
            {
                // SelectSingleNode returns null when nothing matches, for example for an activity
                // with no end_latlng elements. The null-conditional below covers that case.
                var node = xmlNode.SelectSingleNode(coordinates);
                // Default result, returned whenever no usable text is found.
                string coordinatesValue = "";
                // Treats a missing element and an element with empty text alike, so both fall
                // through to "".
                if (!string.IsNullOrEmpty(node?.InnerText))
                {
                    // The text is returned unparsed, for example "51.5"; converting it to the
                    // DECIMAL column type happens outside this lambda.
                    coordinatesValue = node.InnerText;
                }
                // The result is never null, only the text or "".
                return coordinatesValue;
            };
        }

        /// <summary>
        /// Joins the key child's text from each node into one comma-separated string. node[key] is
        /// the XmlNode indexer, which returns the first child element with that name, or null. For
        /// example, three nodes whose id children hold 12, 34 and nothing give "12,34". The empty
        /// one is skipped rather than producing "12,,34".
        /// </summary>
        private static string FlattenXmlNodeList(IList<XmlNode> nodes, string key)
        {
            // Null and empty lists both give "", the same result as a list whose nodes all lack
            // the key.
            if (nodes == null || nodes.Count == 0)
            {
                return "";
            }
            // Collects only non-empty values, so the joined string has no blank entries.
            var values = new List<string>();
            // Nodes are visited in list order, so the ids keep the order of their elements in the
            // record.
            foreach (XmlNode node in nodes)
                if (node[key] != null && !string.IsNullOrEmpty(node[key].InnerText))
                    values.Add(node[key].InnerText);
            // The separator has no space, a single value yields no comma, and commas inside a
            // value are not escaped.
            return string.Join(",", values);
        }
        #endregion
    }
    #endregion SELS
}
