#region Imports

using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

#endregion

namespace GoogleCalendarConnector
{
    /// <summary>
    /// Column definitions of the Calendar API v3 resources; each XPath is relative to one item of
    /// the response (DATA/items, or DATA/attendees of one event). Timestamps stay the API's
    /// RFC 3339 text, so the names in DATE_COLS (created, updated, start_dateTime, end_dateTime)
    /// get their derived fields from it.
    /// </summary>
    internal class SELS
    {
        /// <summary>
        /// CalendarList entries (users/me/calendarList).
        /// </summary>
        internal static readonly List<Selector> CALENDAR = new List<Selector>
        {
            new SelectorXPath("id"),
            new SelectorXPath("summary"),
            new SelectorXPath("description"),
            new SelectorXPath("location"),
            new SelectorXPath("timeZone"),
            new SelectorXPath("summaryOverride"),
            new SelectorXPath("colorId"),
            new SelectorXPath("backgroundColor"),
            new SelectorXPath("foregroundColor"),
            new SelectorXPath("accessRole"),
            new SelectorXPath("primary") { Type = eDataType.Boolean },
            new SelectorXPath("hidden") { Type = eDataType.Boolean },
            new SelectorXPath("selected") { Type = eDataType.Boolean },
        };

        /// <summary>
        /// Events of one calendar (calendars/{calendarId}/events). An all-day event has start/date
        /// and end/date instead of the dateTime pair.
        /// </summary>
        internal static readonly List<Selector> EVENTS = new List<Selector>
        {
            new SelectorXPath("id"),
            new SelectorXPath("status"),
            new SelectorXPath("htmlLink"),
            new SelectorXPath("created"),
            new SelectorXPath("updated"),
            new SelectorXPath("summary"),
            new SelectorXPath("description"),
            new SelectorXPath("location"),
            new SelectorXPath("creator_email", "creator/email"),
            new SelectorXPath("creator_displayName", "creator/displayName"),
            new SelectorXPath("organizer_email", "organizer/email"),
            new SelectorXPath("organizer_displayName", "organizer/displayName"),
            new SelectorXPath("start_date", "start/date"),
            new SelectorXPath("start_dateTime", "start/dateTime"),
            new SelectorXPath("start_timeZone", "start/timeZone"),
            new SelectorXPath("end_date", "end/date"),
            new SelectorXPath("end_dateTime", "end/dateTime"),
            new SelectorXPath("end_timeZone", "end/timeZone"),
            new SelectorXPath("recurringEventId"),
            new SelectorXPath("transparency"),
            new SelectorXPath("visibility"),
            new SelectorXPath("iCalUID"),
            new SelectorXPath("sequence") { Type = eDataType.Integer },
            new SelectorXPath("hangoutLink"),
            new SelectorXPath("eventType"),
        };

        /// <summary>
        /// Attendees of one event (calendars/{calendarId}/events/{eventId}, its attendees array).
        /// </summary>
        internal static readonly List<Selector> EVENT_ATTENDEES = new List<Selector>
        {
            new SelectorXPath("id"),
            new SelectorXPath("email"),
            new SelectorXPath("displayName"),
            new SelectorXPath("responseStatus"),
            new SelectorXPath("comment"),
            new SelectorXPath("organizer") { Type = eDataType.Boolean },
            new SelectorXPath("self") { Type = eDataType.Boolean },
            new SelectorXPath("resource") { Type = eDataType.Boolean },
            new SelectorXPath("optional") { Type = eDataType.Boolean },
            new SelectorXPath("additionalGuests") { Type = eDataType.Integer },
        };
    }
}
