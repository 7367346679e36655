/*
 * Defines fixed column layouts that turn nested service records into flat rows, with one static
 * selector list for each kind of record: account, list, segment, campaign, member, report, time
 * series, email activity, growth history and clicks. Each selector pairs a path into a record with
 * an output column name. Some selectors also mark the value as a date and time and attach the one
 * shared format string. Nested objects become prefixed columns, so a value at "stats/open_rate"
 * lands in the "stats_open_rate" column. The class keeps no per-call state, and code elsewhere in
 * the assembly reads the internal static lists directly.
 */
using System;
using System.Collections.Generic;
using APIConnectorInterfaces.Tables_and_Data;

namespace MailChimpConnectorV2
{
    /// <summary>
    /// The class has no instance members, so nothing needs to construct it. Every field initializer
    /// runs once, in declaration order, before any field is first used. No list reads another list,
    /// so their order relative to each other does not matter. However, each list that marks a date
    /// column reads DateTimeFormat during its own initialization.
    /// </summary>
    class SELS
    {
        /// <summary>
        /// This is the format string for every DATE_TIME column below, copied from the interface
        /// library so all record types use one format for timestamps. It must stay declared above
        /// the lists. Static field initializers run in textual order, so if this field moved below
        /// them, each list would capture its unset value, null, in its FormatString properties.
        /// Changing this value changes every date selector in the class at once.
        /// </summary>
        private static readonly string DateTimeFormat = APIConnectorInterfaces.CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_K;

        /// <summary>
        /// Columns for the authenticated account record. Top-level values are read straight across.
        /// The contact and industry_stats sub-objects are flattened with their own prefix, so
        /// "contact/zip" yields the column "contact_zip". Only last_login is marked DATE_TIME. The
        /// others, including total_subscribers and the three rates, keep whatever type the selector
        /// uses by default. The field is static but not readonly, so an Add or a reassignment
        /// anywhere changes it for every later use in the process.
        /// </summary>
        internal static List<Sels.Selector> AUTHED_USER = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "account_id", Name = "account_id" },
            new Sels.SelectorXPath { XPath = "account_name", Name = "account_name" },
            new Sels.SelectorXPath { XPath = "email", Name = "email" },
            new Sels.SelectorXPath { XPath = "username", Name = "username" },
            new Sels.SelectorXPath { XPath = "role", Name = "role" },
            new Sels.SelectorXPath { XPath = "contact/company", Name = "contact_company" },
            new Sels.SelectorXPath { XPath = "contact/addr1", Name = "contact_addr1" },
            new Sels.SelectorXPath { XPath = "contact/addr2", Name = "contact_addr2" },
            new Sels.SelectorXPath { XPath = "contact/city", Name = "contact_city" },
            new Sels.SelectorXPath { XPath = "contact/state", Name = "contact_state" },
            new Sels.SelectorXPath { XPath = "contact/zip", Name = "contact_zip" },
            new Sels.SelectorXPath { XPath = "contact/country", Name = "contact_country" },
            new Sels.SelectorXPath { XPath = "pro_enabled", Name = "pro_enabled" },
            new Sels.SelectorXPath { XPath = "last_login", Name = "last_login", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat },
            new Sels.SelectorXPath { XPath = "total_subscribers", Name = "total_subscribers" },
            new Sels.SelectorXPath { XPath = "industry_stats/open_rate", Name = "industry_stats_open_rate" },
            new Sels.SelectorXPath { XPath = "industry_stats/bounce_rate", Name = "industry_stats_bounce_rate" },
            new Sels.SelectorXPath { XPath = "industry_stats/click_rate", Name = "industry_stats_click_rate" },
        };
        /// <summary>
        /// Columns for each list record. Most of the width comes from the stats sub-object, which
        /// is flattened to "stats_" columns such as "stats_member_count_since_send". The address
        /// paths here are "contact/address1" and "contact/address2", while AUTHED_USER uses
        /// "contact/addr1" and "contact/addr2". Because column names follow the paths, the two
        /// record types produce differently named address columns. Four entries are dates:
        /// date_created, stats/campaign_last_sent, stats/last_sub_date and stats/last_unsub_date,
        /// and each uses the shared format.
        /// </summary>
        internal static List<Sels.Selector> LISTS = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "id", Name = "id" }, 
            new Sels.SelectorXPath { XPath = "name", Name = "name" }, 
            new Sels.SelectorXPath { XPath = "contact/company", Name = "contact_company" }, 
            new Sels.SelectorXPath { XPath = "contact/address1", Name = "contact_address1" }, 
            new Sels.SelectorXPath { XPath = "contact/address2", Name = "contact_address2" }, 
            new Sels.SelectorXPath { XPath = "contact/city", Name = "contact_city" }, 
            new Sels.SelectorXPath { XPath = "contact/state", Name = "contact_state" }, 
            new Sels.SelectorXPath { XPath = "contact/zip", Name = "contact_zip" }, 
            new Sels.SelectorXPath { XPath = "contact/country", Name = "contact_country" }, 
            new Sels.SelectorXPath { XPath = "contact/phone", Name = "contact_phone" }, 
            new Sels.SelectorXPath { XPath = "permission_reminder", Name = "permission_reminder" }, 
            new Sels.SelectorXPath { XPath = "use_archive_bar", Name = "use_archive_bar" }, 
            new Sels.SelectorXPath { XPath = "campaign_defaults/from_name", Name = "campaign_defaults_from_name" }, 
            new Sels.SelectorXPath { XPath = "campaign_defaults/from_email", Name = "campaign_defaults_from_email" }, 
            new Sels.SelectorXPath { XPath = "campaign_defaults/subject", Name = "campaign_defaults_subject" }, 
            new Sels.SelectorXPath { XPath = "campaign_defaults/language", Name = "campaign_defaults_language" }, 
            new Sels.SelectorXPath { XPath = "notify_on_subscribe", Name = "notify_on_subscribe" }, 
            new Sels.SelectorXPath { XPath = "notify_on_unsubscribe", Name = "notify_on_unsubscribe" }, 
            new Sels.SelectorXPath { XPath = "date_created", Name = "date_created", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "list_rating", Name = "list_rating" }, 
            new Sels.SelectorXPath { XPath = "email_type_option", Name = "email_type_option" }, 
            new Sels.SelectorXPath { XPath = "subscribe_url_short", Name = "subscribe_url_short" }, 
            new Sels.SelectorXPath { XPath = "subscribe_url_long", Name = "subscribe_url_long" }, 
            new Sels.SelectorXPath { XPath = "beamer_address", Name = "beamer_address" }, 
            new Sels.SelectorXPath { XPath = "visibility", Name = "visibility" }, 
            new Sels.SelectorXPath { XPath = "stats/member_count", Name = "stats_member_count" }, 
            new Sels.SelectorXPath { XPath = "stats/unsubscribe_count", Name = "stats_unsubscribe_count" }, 
            new Sels.SelectorXPath { XPath = "stats/cleaned_count", Name = "stats_cleaned_count" }, 
            new Sels.SelectorXPath { XPath = "stats/member_count_since_send", Name = "stats_member_count_since_send" }, 
            new Sels.SelectorXPath { XPath = "stats/unsubscribe_count_since_send", Name = "stats_unsubscribe_count_since_send" }, 
            new Sels.SelectorXPath { XPath = "stats/cleaned_count_since_send", Name = "stats_cleaned_count_since_send" }, 
            new Sels.SelectorXPath { XPath = "stats/campaign_count", Name = "stats_campaign_count" }, 
            new Sels.SelectorXPath { XPath = "stats/campaign_last_sent", Name = "stats_campaign_last_sent", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "stats/merge_field_count", Name = "stats_merge_field_count" }, 
            new Sels.SelectorXPath { XPath = "stats/avg_sub_rate", Name = "stats_avg_sub_rate" }, 
            new Sels.SelectorXPath { XPath = "stats/avg_unsub_rate", Name = "stats_avg_unsub_rate" }, 
            new Sels.SelectorXPath { XPath = "stats/target_sub_rate", Name = "stats_target_sub_rate" }, 
            new Sels.SelectorXPath { XPath = "stats/open_rate", Name = "stats_open_rate" }, 
            new Sels.SelectorXPath { XPath = "stats/click_rate", Name = "stats_click_rate" }, 
            new Sels.SelectorXPath { XPath = "stats/last_sub_date", Name = "stats_last_sub_date", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "stats/last_unsub_date", Name = "stats_last_unsub_date", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
        };
        /// <summary>
        /// Columns for a list's segments. Each row carries list_id, read by path from the segment
        /// record itself, so segments from different lists stay distinguishable after flattening.
        /// The two timestamps, created_at and updated_at, are the only date-typed columns. The
        /// counts and type keep the default selector type.
        /// </summary>
        internal static List<Sels.Selector> LIST_SEGMENTS = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "id", Name = "id" }, 
            new Sels.SelectorXPath { XPath = "list_id", Name = "list_id" }, 
            new Sels.SelectorXPath { XPath = "name", Name = "name" }, 
            new Sels.SelectorXPath { XPath = "member_count", Name = "member_count" }, 
            new Sels.SelectorXPath { XPath = "type", Name = "type" }, 
            new Sels.SelectorXPath { XPath = "created_at", Name = "created_at", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "updated_at", Name = "updated_at", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
        };
        /// <summary>
        /// Columns for a campaign record, the widest layout in the class. Paths nest up to four
        /// levels deep, and the naming rule still applies mechanically:
        /// "rss_opts/schedule/daily_send/monday" becomes "rss_opts_schedule_daily_send_monday", so
        /// each weekday flag gets its own column. The prefix also keeps same-named leaves apart.
        /// The top-level "emails_sent" and "delivery_status/emails_sent" become two separate
        /// columns. Only create_time and send_time are marked DATE_TIME.
        /// </summary>
        internal static List<Sels.Selector> CAMPAIGN = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "id", Name = "id" }, 
            new Sels.SelectorXPath { XPath = "type", Name = "type" }, 
            new Sels.SelectorXPath { XPath = "create_time", Name = "create_time", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "archive_url", Name = "archive_url" }, 
            new Sels.SelectorXPath { XPath = "long_archive_url", Name = "long_archive_url" }, 
            new Sels.SelectorXPath { XPath = "status", Name = "status" }, 
            new Sels.SelectorXPath { XPath = "emails_sent", Name = "emails_sent" }, 
            new Sels.SelectorXPath { XPath = "send_time", Name = "send_time", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "content_type", Name = "content_type" }, 
            new Sels.SelectorXPath { XPath = "recipients/list_id", Name = "recipients_list_id" }, 
            new Sels.SelectorXPath { XPath = "recipients/list_name", Name = "recipients_list_name" }, 
            new Sels.SelectorXPath { XPath = "recipients/segment_text", Name = "recipients_segment_text" }, 
            new Sels.SelectorXPath { XPath = "recipients/recipient_count", Name = "recipients_recipient_count" }, 
            new Sels.SelectorXPath { XPath = "settings/subject_line", Name = "settings_subject_line" }, 
            new Sels.SelectorXPath { XPath = "settings/title", Name = "settings_title" }, 
            new Sels.SelectorXPath { XPath = "settings/from_name", Name = "settings_from_name" }, 
            new Sels.SelectorXPath { XPath = "settings/reply_to", Name = "settings_reply_to" }, 
            new Sels.SelectorXPath { XPath = "settings/use_conversation", Name = "settings_use_conversation" }, 
            new Sels.SelectorXPath { XPath = "settings/to_name", Name = "settings_to_name" }, 
            new Sels.SelectorXPath { XPath = "settings/folder_id", Name = "settings_folder_id" }, 
            new Sels.SelectorXPath { XPath = "settings/authenticate", Name = "settings_authenticate" }, 
            new Sels.SelectorXPath { XPath = "settings/auto_footer", Name = "settings_auto_footer" }, 
            new Sels.SelectorXPath { XPath = "settings/inline_css", Name = "settings_inline_css" }, 
            new Sels.SelectorXPath { XPath = "settings/auto_tweet", Name = "settings_auto_tweet" }, 
            new Sels.SelectorXPath { XPath = "settings/fb_comments", Name = "settings_fb_comments" }, 
            new Sels.SelectorXPath { XPath = "settings/timewarp", Name = "settings_timewarp" }, 
            new Sels.SelectorXPath { XPath = "settings/template_id", Name = "settings_template_id" }, 
            new Sels.SelectorXPath { XPath = "settings/drag_and_drop", Name = "settings_drag_and_drop" }, 
            new Sels.SelectorXPath { XPath = "tracking/opens", Name = "tracking_opens" }, 
            new Sels.SelectorXPath { XPath = "tracking/html_clicks", Name = "tracking_html_clicks" }, 
            new Sels.SelectorXPath { XPath = "tracking/text_clicks", Name = "tracking_text_clicks" }, 
            new Sels.SelectorXPath { XPath = "tracking/goal_tracking", Name = "tracking_goal_tracking" }, 
            new Sels.SelectorXPath { XPath = "tracking/ecomm360", Name = "tracking_ecomm360" }, 
            new Sels.SelectorXPath { XPath = "tracking/google_analytics", Name = "tracking_google_analytics" }, 
            new Sels.SelectorXPath { XPath = "tracking/clicktale", Name = "tracking_clicktale" }, 
            new Sels.SelectorXPath { XPath = "tracking/salesforce/campaign", Name = "tracking_salesforce_campaign" }, 
            new Sels.SelectorXPath { XPath = "tracking/salesforce/notes", Name = "tracking_salesforce_notes" }, 
            new Sels.SelectorXPath { XPath = "tracking/highrise/campaign", Name = "tracking_highrise_campaign" }, 
            new Sels.SelectorXPath { XPath = "tracking/highrise/notes", Name = "tracking_highrise_notes" }, 
            new Sels.SelectorXPath { XPath = "delivery_status/enabled", Name = "delivery_status_enabled" }, 
            new Sels.SelectorXPath { XPath = "delivery_status/can_cancel", Name = "delivery_status_can_cancel" }, 
            new Sels.SelectorXPath { XPath = "delivery_status/emails_sent", Name = "delivery_status_emails_sent" }, 
            new Sels.SelectorXPath { XPath = "delivery_status/emails_canceled", Name = "delivery_status_emails_canceled" }, 
            new Sels.SelectorXPath { XPath = "report_summary/opens", Name = "report_summary_opens" }, 
            new Sels.SelectorXPath { XPath = "report_summary/unique_opens", Name = "report_summary_unique_opens" }, 
            new Sels.SelectorXPath { XPath = "report_summary/open_rate", Name = "report_summary_open_rate" }, 
            new Sels.SelectorXPath { XPath = "report_summary/clicks", Name = "report_summary_clicks" }, 
            new Sels.SelectorXPath { XPath = "report_summary/subscriber_clicks", Name = "report_summary_subscriber_clicks" }, 
            new Sels.SelectorXPath { XPath = "report_summary/click_rate", Name = "report_summary_click_rate" }, 
            new Sels.SelectorXPath { XPath = "report_summary/ecommerce/total_orders", Name = "report_summary_ecommerce_total_orders" }, 
            new Sels.SelectorXPath { XPath = "report_summary/ecommerce/total_spent", Name = "report_summary_ecommerce_total_spent" }, 
            new Sels.SelectorXPath { XPath = "report_summary/ecommerce/total_revenue", Name = "report_summary_ecommerce_total_revenue" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/feed_url", Name = "rss_opts_feed_url" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/frequency", Name = "rss_opts_frequency" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/hour", Name = "rss_opts_schedule_hour" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/daily_send/sunday", Name = "rss_opts_schedule_daily_send_sunday" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/daily_send/monday", Name = "rss_opts_schedule_daily_send_monday" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/daily_send/tuesday", Name = "rss_opts_schedule_daily_send_tuesday" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/daily_send/wednesday", Name = "rss_opts_schedule_daily_send_wednesday" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/daily_send/thursday", Name = "rss_opts_schedule_daily_send_thursday" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/daily_send/friday", Name = "rss_opts_schedule_daily_send_friday" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/daily_send/saturday", Name = "rss_opts_schedule_daily_send_saturday" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/weekly_send_day", Name = "rss_opts_schedule_weekly_send_day" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/schedule/monthly_send_date", Name = "rss_opts_schedule_monthly_send_date" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/last_sent", Name = "rss_opts_last_sent" }, 
            new Sels.SelectorXPath { XPath = "rss_opts/constrain_rss_img", Name = "rss_opts_constrain_rss_img" }, 
        };
        /// <summary>
        /// Columns for one list member. The location and stats sub-objects are flattened field by
        /// field. By contrast, "interests" is selected as a single path with no child paths listed
        /// under it, so it maps to exactly one column. The three timestamps, timestamp_signup,
        /// timestamp_opt and last_changed, are date-typed. The member's list_id comes last and is
        /// read from the member record itself.
        /// </summary>
        internal static List<Sels.Selector> MEMBER_INFO = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "id", Name = "id" }, 
            new Sels.SelectorXPath { XPath = "email_address", Name = "email_address" }, 
            new Sels.SelectorXPath { XPath = "unique_email_id", Name = "unique_email_id" }, 
            new Sels.SelectorXPath { XPath = "email_type", Name = "email_type" }, 
            new Sels.SelectorXPath { XPath = "status", Name = "status" }, 
            new Sels.SelectorXPath { XPath = "interests", Name = "interests" }, 
            new Sels.SelectorXPath { XPath = "stats/avg_open_rate", Name = "stats_avg_open_rate" }, 
            new Sels.SelectorXPath { XPath = "stats/avg_click_rate", Name = "stats_avg_click_rate" }, 
            new Sels.SelectorXPath { XPath = "ip_signup", Name = "ip_signup" }, 
            new Sels.SelectorXPath { XPath = "timestamp_signup", Name = "timestamp_signup", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "ip_opt", Name = "ip_opt" }, 
            new Sels.SelectorXPath { XPath = "timestamp_opt", Name = "timestamp_opt", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "member_rating", Name = "member_rating" }, 
            new Sels.SelectorXPath { XPath = "last_changed", Name = "last_changed", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "language", Name = "language" }, 
            new Sels.SelectorXPath { XPath = "vip", Name = "vip" }, 
            new Sels.SelectorXPath { XPath = "email_client", Name = "email_client" }, 
            new Sels.SelectorXPath { XPath = "location/latitude", Name = "location_latitude" }, 
            new Sels.SelectorXPath { XPath = "location/longitude", Name = "location_longitude" }, 
            new Sels.SelectorXPath { XPath = "location/gmtoff", Name = "location_gmtoff" }, 
            new Sels.SelectorXPath { XPath = "location/dstoff", Name = "location_dstoff" }, 
            new Sels.SelectorXPath { XPath = "location/country_code", Name = "location_country_code" }, 
            new Sels.SelectorXPath { XPath = "location/timezone", Name = "location_timezone" }, 
            new Sels.SelectorXPath { XPath = "list_id", Name = "list_id" }, 
        };
        /// <summary>
        /// Columns for a campaign report. Where a sub-object and its field share a word, the name
        /// repeats it: "opens/opens_total" becomes "opens_opens_total", and
        /// "facebook_likes/facebook_likes" becomes "facebook_likes_facebook_likes". Keep this rule
        /// rather than hand-shortening names, so every column can still be traced back to its path.
        /// Dates are send_time, opens/last_open and clicks/last_click. The industry_stats columns
        /// reuse the same names as in AUTHED_USER but belong to a different record type.
        /// </summary>
        internal static List<Sels.Selector> CAMPAIGN_REPORT = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "id", Name = "id" }, 
            new Sels.SelectorXPath { XPath = "campaign_title", Name = "campaign_title" }, 
            new Sels.SelectorXPath { XPath = "type", Name = "type" }, 
            new Sels.SelectorXPath { XPath = "list_id", Name = "list_id" }, 
            new Sels.SelectorXPath { XPath = "list_name", Name = "list_name" }, 
            new Sels.SelectorXPath { XPath = "subject_line", Name = "subject_line" }, 
            new Sels.SelectorXPath { XPath = "emails_sent", Name = "emails_sent" }, 
            new Sels.SelectorXPath { XPath = "abuse_reports", Name = "abuse_reports" }, 
            new Sels.SelectorXPath { XPath = "unsubscribed", Name = "unsubscribed" }, 
            new Sels.SelectorXPath { XPath = "send_time", Name = "send_time", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "bounces/hard_bounces", Name = "bounces_hard_bounces" }, 
            new Sels.SelectorXPath { XPath = "bounces/soft_bounces", Name = "bounces_soft_bounces" }, 
            new Sels.SelectorXPath { XPath = "bounces/syntax_errors", Name = "bounces_syntax_errors" }, 
            new Sels.SelectorXPath { XPath = "forwards/forwards_count", Name = "forwards_forwards_count" }, 
            new Sels.SelectorXPath { XPath = "forwards/forwards_opens", Name = "forwards_forwards_opens" }, 
            new Sels.SelectorXPath { XPath = "opens/opens_total", Name = "opens_opens_total" }, 
            new Sels.SelectorXPath { XPath = "opens/unique_opens", Name = "opens_unique_opens" }, 
            new Sels.SelectorXPath { XPath = "opens/open_rate", Name = "opens_open_rate" }, 
            new Sels.SelectorXPath { XPath = "opens/last_open", Name = "opens_last_open", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "clicks/clicks_total", Name = "clicks_clicks_total" }, 
            new Sels.SelectorXPath { XPath = "clicks/unique_clicks", Name = "clicks_unique_clicks" }, 
            new Sels.SelectorXPath { XPath = "clicks/unique_subscriber_clicks", Name = "clicks_unique_subscriber_clicks" }, 
            new Sels.SelectorXPath { XPath = "clicks/click_rate", Name = "clicks_click_rate" }, 
            new Sels.SelectorXPath { XPath = "clicks/last_click", Name = "clicks_last_click", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "facebook_likes/recipient_likes", Name = "facebook_likes_recipient_likes" }, 
            new Sels.SelectorXPath { XPath = "facebook_likes/unique_likes", Name = "facebook_likes_unique_likes" }, 
            new Sels.SelectorXPath { XPath = "facebook_likes/facebook_likes", Name = "facebook_likes_facebook_likes" }, 
            new Sels.SelectorXPath { XPath = "industry_stats/type", Name = "industry_stats_type" }, 
            new Sels.SelectorXPath { XPath = "industry_stats/open_rate", Name = "industry_stats_open_rate" }, 
            new Sels.SelectorXPath { XPath = "industry_stats/click_rate", Name = "industry_stats_click_rate" }, 
            new Sels.SelectorXPath { XPath = "industry_stats/bounce_rate", Name = "industry_stats_bounce_rate" }, 
            new Sels.SelectorXPath { XPath = "industry_stats/unopen_rate", Name = "industry_stats_unopen_rate" }, 
            new Sels.SelectorXPath { XPath = "industry_stats/unsub_rate", Name = "industry_stats_unsub_rate" }, 
            new Sels.SelectorXPath { XPath = "industry_stats/abuse_rate", Name = "industry_stats_abuse_rate" }, 
            new Sels.SelectorXPath { XPath = "list_stats/sub_rate", Name = "list_stats_sub_rate" }, 
            new Sels.SelectorXPath { XPath = "list_stats/unsub_rate", Name = "list_stats_unsub_rate" }, 
            new Sels.SelectorXPath { XPath = "list_stats/open_rate", Name = "list_stats_open_rate" }, 
            new Sels.SelectorXPath { XPath = "list_stats/click_rate", Name = "list_stats_click_rate" }, 
            new Sels.SelectorXPath { XPath = "share_report/share_url", Name = "share_report_share_url" }, 
            new Sels.SelectorXPath { XPath = "share_report/share_password", Name = "share_report_share_password" }, 
            new Sels.SelectorXPath { XPath = "ecommerce/total_orders", Name = "ecommerce_total_orders" }, 
            new Sels.SelectorXPath { XPath = "ecommerce/total_spent", Name = "ecommerce_total_spent" }, 
            new Sels.SelectorXPath { XPath = "ecommerce/total_revenue", Name = "ecommerce_total_revenue" }, 
            new Sels.SelectorXPath { XPath = "delivery_status/enabled", Name = "delivery_status_enabled" }, 
        };
        /// <summary>
        /// Columns for one bucket of a campaign's time series. There are four per row, and
        /// timestamp is the only date-typed value. No campaign or list identifier is selected here,
        /// so rows built from this list carry only what each bucket itself holds.
        /// </summary>
        internal static List<Sels.Selector> CAMPAIGN_TIME_SERIES = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "timestamp", Name = "timestamp", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "emails_sent", Name = "emails_sent" }, 
            new Sels.SelectorXPath { XPath = "unique_opens", Name = "unique_opens" }, 
            new Sels.SelectorXPath { XPath = "recipients_clicks", Name = "recipients_clicks" }, 
        };
        /// <summary>
        /// Columns for email activity, built with one-string constructors instead of XPath/Name
        /// initializers. The four SelectorFunction entries do not read the node being processed.
        /// Instead, each one reads the named child of node.ParentNode through GetNodeValueSafe, and
        /// every lambda ignores its ns argument. This copies the parent's campaign_id, list_id,
        /// email_address and email_id onto every row. For example, a parent holding one
        /// email_address with three activity children yields three rows that each repeat that
        /// address, alongside their own timestamp, action, type, url and ip.
        /// </summary>
        internal static List<Sels.Selector> CAMPAIGN_EMAIL_ACTIVITY = new List<Sels.Selector>
        {
            new Sels.SelectorXPath("timestamp"){ Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorFunction("campaign_id"){ GetValue = (node, ns) => node.ParentNode.GetNodeValueSafe("campaign_id") }, 
            new Sels.SelectorFunction("list_id"){ GetValue = (node, ns) => node.ParentNode.GetNodeValueSafe("list_id") }, 
            new Sels.SelectorFunction("email_address"){ GetValue = (node, ns) => node.ParentNode.GetNodeValueSafe("email_address") }, 
            new Sels.SelectorFunction("email_id"){ GetValue = (node, ns) => node.ParentNode.GetNodeValueSafe("email_id") }, 
            new Sels.SelectorXPath("action"), 
            new Sels.SelectorXPath("type"), 
            new Sels.SelectorXPath("url"), 
            new Sels.SelectorXPath("ip"), 
        };
        /// <summary>
        /// Columns for a list's monthly growth history. There are five flat fields and no
        /// sub-objects. "month" is not marked DATE_TIME, so it keeps the default selector type and
        /// the shared format string is not applied to it. The existing, imports and optins counts
        /// are likewise read with the default type.
        /// </summary>
        internal static List<Sels.Selector> LIST_GROWTH_HISTORY = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "list_id", Name = "list_id" }, 
            new Sels.SelectorXPath { XPath = "month", Name = "month" }, 
            new Sels.SelectorXPath { XPath = "existing", Name = "existing" }, 
            new Sels.SelectorXPath { XPath = "imports", Name = "imports" }, 
            new Sels.SelectorXPath { XPath = "optins", Name = "optins" }, 
        };
        /// <summary>
        /// Columns for per-link click statistics. Each row is one URL with its total and unique
        /// counts and percentages. last_click is the only date-typed field. Here campaign_id is
        /// read by path from the click record itself, unlike CAMPAIGN_EMAIL_ACTIVITY, which pulls
        /// its identifiers from the parent node.
        /// </summary>
        internal static List<Sels.Selector> CAMPAIGN_CLICKS = new List<Sels.Selector>
        {
            new Sels.SelectorXPath { XPath = "id", Name = "id" }, 
            new Sels.SelectorXPath { XPath = "url", Name = "url" }, 
            new Sels.SelectorXPath { XPath = "total_clicks", Name = "total_clicks" }, 
            new Sels.SelectorXPath { XPath = "click_percentage", Name = "click_percentage" }, 
            new Sels.SelectorXPath { XPath = "unique_clicks", Name = "unique_clicks" }, 
            new Sels.SelectorXPath { XPath = "unique_click_percentage", Name = "unique_click_percentage" }, 
            new Sels.SelectorXPath { XPath = "last_click", Name = "last_click", Type = eDataType.DATE_TIME, FormatString = DateTimeFormat }, 
            new Sels.SelectorXPath { XPath = "campaign_id", Name = "campaign_id" }, 
        };
    }
}
