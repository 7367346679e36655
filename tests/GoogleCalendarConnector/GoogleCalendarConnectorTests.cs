/*
 * Checks the Google Calendar connector with FakeApi, where Google answers OAuth requests with a
 * token and passes the URL of any other call to a reply chosen per case. The cases cover event
 * paging by nextPageToken with nested fields flattened into columns, attendee rows, and refusals
 * for a missing calendar or an API error.
 */
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using Xunit;

[Collection(FakeApi.Collection)]
public class GoogleCalendarConnectorTests
{
    private static LocalHttpServer.Reply Google(FakeApi.Call call, System.Func<string, LocalHttpServer.Reply> api)
        => call.Url.StartsWith("https://www.googleapis.com/oauth2/")
            ? FakeApi.Reply("{\"access_token\":\"at-cal\",\"expires_in\":3600}")
            : api(call.Url);

    [Fact]
    public void EventsFollowNextPageTokenThroughEveryPageOfTheRunsCalendar()
    {
        // The first page names p2 as the next token; the reply to pageToken=p2 has no token, which
        // ends the paging.
        using (var api = new FakeApi(call => Google(call, url => FakeApi.Reply(url.Contains("pageToken=p2")
            ? "{\"kind\":\"calendar#events\",\"items\":[{\"id\":\"e3\",\"summary\":\"Retro\",\"start\":{\"date\":\"2026-11-05\"},\"end\":{\"date\":\"2026-11-06\"}}]}"
            : "{\"kind\":\"calendar#events\",\"nextPageToken\":\"p2\",\"items\":[{\"id\":\"e1\",\"summary\":\"Standup\",\"created\":\"2026-10-01T08:00:00.000Z\",\"start\":{\"dateTime\":\"2026-11-02T09:00:00+01:00\"},\"end\":{\"dateTime\":\"2026-11-02T09:15:00+01:00\"},\"organizer\":{\"email\":\"kari@example.com\"}},"
            + "{\"id\":\"e2\",\"summary\":\"Review\",\"start\":{\"dateTime\":\"2026-11-03T14:00:00+01:00\"},\"end\":{\"dateTime\":\"2026-11-03T15:00:00+01:00\"}}]}"))))
        {
            var writer = ConnectorFactoryTests.RunTable("GoogleCalendarConnector", "table=Events&calendarId=team%40example.com&format=csv" + "&" + ConnectorFactoryTests.RefreshToken("rt-cal-1"));

            var rows = writer.GetRowsThreadSafe(0);
            Assert.Equal(new[] { "e1", "e2", "e3" }, rows.Select(r => r["id"].ToString()));
            // Nested fields become columns joined by an underscore, and the dateTime text keeps
            // its +01:00 offset.
            Assert.Equal("2026-11-02T09:00:00+01:00", rows[0]["start_dateTime"]);
            Assert.Equal("kari@example.com", rows[0]["organizer_email"]);
            // The third event is all-day, so it has start_date rather than start_dateTime.
            Assert.Equal("2026-11-05", rows[2]["start_date"]);
            // The calendar id stays percent-encoded in the path, and the second request adds only
            // the page token to the first request's URL.
            Assert.Equal(new[] { "https://www.googleapis.com/calendar/v3/calendars/team%40example.com/events?maxResults=2500",
                                 "https://www.googleapis.com/calendar/v3/calendars/team%40example.com/events?maxResults=2500&pageToken=p2" },
                api.Calls.Where(c => c.Url.Contains("/calendar/v3/")).Select(c => c.Url));
        }
    }

    [Fact]
    public void AttendeesComeFromTheEventAndAMissingCalendarOrAnApiErrorIsRefused()
    {
        using (var api = new FakeApi(call => Google(call, url => url.EndsWith("/events/gone")
            ? FakeApi.Reply("{\"error\":{\"code\":404,\"message\":\"Not Found\"}}", 404)
            : FakeApi.Reply("{\"id\":\"e1\",\"attendees\":[{\"email\":\"kari@example.com\",\"responseStatus\":\"accepted\",\"organizer\":true},{\"email\":\"ola@example.com\",\"responseStatus\":\"tentative\"}]}"))))
        {
            var rows = ConnectorFactoryTests.RunTable("GoogleCalendarConnector", "table=EventAttendees&calendarId=primary&eventId=e1" + "&" + ConnectorFactoryTests.RefreshToken("rt-cal-2")).GetRowsThreadSafe(0);
            Assert.Equal(new[] { "accepted", "tentative" }, rows.Select(r => r["responseStatus"].ToString()));
            // The organizer flag comes through as a boolean, not as text.
            Assert.Equal(true, rows[0]["organizer"]);

            // The Events table without a calendarId is refused as an invalid parameter.
            Assert.Throws<APIConnectorInvalidParameterException>(() => ConnectorFactoryTests.RunTable("GoogleCalendarConnector", "table=Events" + "&" + ConnectorFactoryTests.RefreshToken("rt-cal-2")));
            var error = Assert.ThrowsAny<System.Exception>(() => ConnectorFactoryTests.RunTable("GoogleCalendarConnector", "table=EventAttendees&calendarId=primary&eventId=gone" + "&" + ConnectorFactoryTests.RefreshToken("rt-cal-2")));
            // ToString covers the message and any inner exception, so the 404 may sit at either
            // level.
            Assert.Contains("404", error.ToString());
        }
    }
}
