/*
 * Drives the running host over HTTP as a browser or load client would. It logs in, accepts the
 * licence agreements, lists connectors, saves table parameters, and runs a preview while polling
 * for its rows. It also loads data by URL with an access token and checks that admin-only routes
 * and clashing renames are refused. All tests share one WebHostFixture, so users they add and
 * parameters they save persist across tests, and each test that adds a user gives it a name no
 * other test uses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The program's JSON routes, through its NancyHost on a loopback port.
/// </summary>
public class WebHostTests : IClassFixture<WebHostFixture>
{
    /// <summary>
    /// This connector id appears in the parameter, run and load routes below.
    /// </summary>
    private const string RegEx = "TextAnalyser_RegExConnector";
    private readonly WebHostFixture _host;

    public WebHostTests(WebHostFixture host)
    {
        _host = host;
    }

    [Fact]
    public void TheShippedAdminLogsInAndAWrongPasswordIsRefused()
    {
        using (var client = _host.NewClient())
        {
            var refused = WebHostFixture.LogIn(client, WebHostFixture.AdminUser, "not-the-password");
            // A wrong password gets no redirect and no cookie, and the user route then answers
            // 401, so no session exists.
            Assert.NotEqual(HttpStatusCode.SeeOther, refused.StatusCode);
            Assert.False(refused.Headers.Contains("Set-Cookie"));
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("/web/api/user").Result.StatusCode);

            var accepted = WebHostFixture.LogIn(client, WebHostFixture.AdminUser, WebHostFixture.AdminPassword);
            // The successful login redirects to /web and leaves its cookie in the client's
            // container, which authenticates the GetJson that follows.
            Assert.Equal(HttpStatusCode.SeeOther, accepted.StatusCode);
            Assert.Equal("/web", accepted.Headers.Location.OriginalString);
            var user = WebHostFixture.GetJson(client, "/web/api/user");
            Assert.Equal("admin", (string)user["userName"]);
            Assert.True((bool)user["isAdmin"]);
        }
    }

    [Fact]
    public void TheMainAndBetaEulasAreAcceptedThroughTheApi()
    {
        _host.AddUser("eula_reader", "Eula-Reader-Password", false);
        using (var client = _host.LoggedInClient("eula_reader", "Eula-Reader-Password"))
        {
            // A newly added user starts with the beta licence not accepted.
            Assert.False((bool)WebHostFixture.GetJson(client, "/web/api/beta/eula/accepted")["value"]);

            var accepted = WebHostFixture.PostJson(client, "/web/api/eula/accept/latest", "{}");
            Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
            Assert.Equal("2", (string)JToken.Parse(accepted.Content.ReadAsStringAsync().Result)["keyValuePair"]["value"]);

            // The beta licence is accepted through its own route, after which its accepted flag
            // reads true.
            Assert.Equal(HttpStatusCode.OK, WebHostFixture.PostJson(client, "/web/api/beta/eula/accept/latest", "{}").StatusCode);
            Assert.True((bool)WebHostFixture.GetJson(client, "/web/api/beta/eula/accepted")["value"]);
        }
    }

    [Fact]
    public void ListsTheConnectorsInTheBuild()
    {
        using (var client = _host.LoggedInClient())
        {
            var names = WebHostFixture.GetJson(client, "/web/api/connectors").Select(c => (string)c["name"]).ToList();
            Assert.Contains("HelperConnector", names);
            Assert.Contains(RegEx, names);
        }
    }

    [Fact]
    public void SavesATableParameter()
    {
        using (var client = _host.LoggedInClient())
        {
            // The body is an array of key/value pairs, and the reply gives validationErrors for
            // each entry, empty when the value passes.
            var saved = WebHostFixture.PostJson(client, $"/web/api/connectorTableParameters/{RegEx}/SimpleMatch", "[{\"key\":\"text\",\"value\":\"saved text\"}]");
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            Assert.Empty(JArray.Parse(saved.Content.ReadAsStringAsync().Result)[0]["validationErrors"]);

            var parameters = WebHostFixture.GetJson(client, $"/web/api/connectorTableParameters/{RegEx}/SimpleMatch");
            Assert.Equal("saved text", (string)parameters.Single(p => (string)p["key"] == "text")["currentValue"]);

            // A content type with a charset parameter is still JSON.
            var content = new StringContent("[{\"key\":\"text\",\"value\":\"charset text\"}]", Encoding.UTF8, "application/json");
            // StringContent given a media type adds charset=utf-8. Reading back the new value
            // shows the route still took the body as JSON.
            Assert.Equal("application/json; charset=utf-8", content.Headers.ContentType.ToString());
            var withCharset = client.PostAsync($"/web/api/connectorTableParameters/{RegEx}/SimpleMatch", content).Result;
            Assert.Equal(HttpStatusCode.OK, withCharset.StatusCode);
            parameters = WebHostFixture.GetJson(client, $"/web/api/connectorTableParameters/{RegEx}/SimpleMatch");
            Assert.Equal("charset text", (string)parameters.Single(p => (string)p["key"] == "text")["currentValue"]);
        }
    }

    [Fact]
    public void APreviewRunOfSimpleMatchGivesItsRows()
    {
        using (var client = _host.LoggedInClient())
        {
            // Accepting the licence here keeps this test independent of which other tests ran
            // first on the shared host.
            WebHostFixture.PostJson(client, "/web/api/eula/accept/latest", "{}");
            // The pattern is escaped twice, once for C# and once for JSON, so the connector
            // receives order (\d+).
            WebHostFixture.PostJson(client, $"/web/api/connectorTableParameters/{RegEx}/SimpleMatch",
                "[{\"key\":\"text\",\"value\":\"order 123 and order 456\"},{\"key\":\"regEx\",\"value\":\"order (\\\\d+)\"}]");
            // The run starts in the background, and the reply carries an id for polling.
            var started = WebHostFixture.PostJson(client, $"/web/api/{RegEx}/SimpleMatch/run", "{}");
            var id = (string)JToken.Parse(started.Content.ReadAsStringAsync().Result)["id"];

            JToken data = null;
            // Polls up to 50 times at 100 ms, about five seconds, and stops once isComplete is
            // true. data is null before the first poll.
            for (var i = 0; i < 50 && (data == null || !(bool)data["isComplete"]); i++)
            {
                Thread.Sleep(100);
                data = WebHostFixture.GetJson(client, "/web/api/connector/run/data/" + id);
            }

            Assert.True((bool)data["isComplete"]);
            // Worked trace on "order 123 and order 456": the captured group gives 123 at index 6
            // with length 3 and 456 at index 20 with length 3. The index is that of the group, not
            // the whole match.
            Assert.Equal(new[] { "123", "456" }, data["rows"].Select(r => (string)r["Match"]));
            var loadUrl = (string)data["loadUrl"];
            Assert.Contains($"connectorID={RegEx}&table=SimpleMatch", loadUrl);
            // The loader is a new client without the session cookie, so the load URL must work on
            // what it carries itself.
            using (var loader = _host.NewClient())
                Assert.Equal("Match,Index,Length\r\n123,6,3\r\n456,20,3\r\n", loader.GetAsync(loadUrl).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("complete", (string)WebHostFixture.GetJson(client, "/web/api/connector/run/status/" + id)["status"]);
        }
    }

    [Fact]
    public void AnAdminRouteIsRefusedToAUserWhoIsNotAdmin()
    {
        _host.AddUser("viewer", "Viewer-Password-1", false);
        using (var viewer = _host.LoggedInClient("viewer", "Viewer-Password-1"))
        using (var admin = _host.LoggedInClient())
        {
            // The viewer is logged in but not an admin, so the route answers 403 rather than 401.
            Assert.Equal(HttpStatusCode.Forbidden, viewer.GetAsync("/web/api/systemsettings").Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, admin.GetAsync("/web/api/systemsettings").Result.StatusCode);
        }
    }

    [Fact]
    public void ARenameToATakenNameIsRefusedAndLeavesTheUsersAsTheyWere()
    {
        _host.AddUser("renamed", "Renamed-Password-1", false);
        using (var admin = _host.LoggedInClient())
        {
            var before = WebHostFixture.GetJson(admin, "/web/api/formsusers")["users"];
            var renamed = before.Single(u => (string)u["userName"] == "renamed");
            var user = new JObject
            {
                ["guid"] = renamed["guid"], ["userName"] = WebHostFixture.AdminUser, ["password"] = "Renamed-Password-1",
                ["token"] = renamed["token"], ["isAdmin"] = false
            };
            // The route passes the name; the user list's check refuses it as not unique.
            Assert.NotEqual(HttpStatusCode.OK, WebHostFixture.PostJson(admin, "/web/api/formsuser/save", user.ToString()).StatusCode);

            var after = WebHostFixture.GetJson(admin, "/web/api/formsusers")["users"];
            // The same names in the same order show that the refused save changed nothing.
            Assert.Equal(before.Select(u => (string)u["userName"]), after.Select(u => (string)u["userName"]));
        }
        // Both still log in under their own names.
        _host.LoggedInClient().Dispose();
        _host.LoggedInClient("renamed", "Renamed-Password-1").Dispose();
    }

    [Fact]
    public void ALoadUrlAnswersInCsvAndJsonWithTheUsersTokenAndIsRefusedWithoutIt()
    {
        using (var admin = _host.LoggedInClient())
            WebHostFixture.PostJson(admin, "/web/api/eula/accept/latest", "{}");
        var users = new System.Xml.XmlDocument();
        users.Load(System.IO.Path.Combine(_host.AppRoot, "users", "users.xml"));
        // The admin's load token is read from the users file in AppRoot.
        var token = users.SelectSingleNode("//User[Username='admin']/UserAccessToken").InnerText;
        // The query is URL-encoded: text is "Order 12 has 345" and regEx is (\d+).
        var url = $"/data?connectorID={RegEx}&table=SimpleMatch&text=Order%2012%20has%20345&regEx=(%5Cd%2B)";

        using (var client = _host.NewClient())
        {
            var csv = client.GetAsync(url + "&format=csv&loadAccessToken=" + token).Result;
            Assert.StartsWith("text/csv", csv.Content.Headers.ContentType.ToString());
            // Worked trace: in "Order 12 has 345", 12 sits at index 6 with length 2 and 345 at
            // index 13 with length 3.
            Assert.Equal("Match,Index,Length\r\n12,6,2\r\n345,13,3\r\n", csv.Content.ReadAsStringAsync().Result);

            var json = JArray.Parse(client.GetAsync(url + "&format=json&loadAccessToken=" + token).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(new[] { "12", "345" }, json.Select(r => (string)r["Match"]));

            var refused = client.GetAsync(url + "&format=csv").Result;
            // Without a token the answer is 400, and its body holds none of the data.
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.DoesNotContain("345", refused.Content.ReadAsStringAsync().Result);
            // A token that matches no user is not accepted either.
            Assert.NotEqual(HttpStatusCode.OK, client.GetAsync(url + "&format=csv&loadAccessToken=not-a-token").Result.StatusCode);
        }
    }

    [Fact]
    public void WebShowsTheEulaPageBeforeAcceptanceAndTheMainPageAfter()
    {
        _host.AddUser("page_reader", "Page-Reader-Password", false);
        using (var client = _host.LoggedInClient("page_reader", "Page-Reader-Password"))
        {
            // Before acceptance, /web serves the licence page; afterwards it serves the main page
            // that loads the bundle.
            Assert.Contains("<title>Licence agreement", client.GetAsync("/web").Result.Content.ReadAsStringAsync().Result);
            WebHostFixture.PostJson(client, "/web/api/eula/accept/latest", "{}");
            var index = client.GetAsync("/web").Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("main.bundle.js", index);
            Assert.DoesNotContain("<title>Licence agreement", index);
        }
    }
}
