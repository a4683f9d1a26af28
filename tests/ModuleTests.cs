using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace Enterprise.Spotlight.Web.Source.Tests
{
    /// <summary>
    /// Requests to OktaAuthHttpModule in fastcgi-mono-server4 behind nginx, as the README's test
    /// command starts it: tests/site at / with the SQL Server stand-in, tests/other at /other with
    /// an unreachable database and APP_DEBUG=false.
    /// </summary>
    public class ModuleTests
    {
        private static readonly string Site = Folder("site");
        private static readonly string Other = Folder("other");
        /// <summary>
        /// With cookies off, the Cookie header added by hand in Get is sent as written rather than
        /// being taken from a cookie container.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false })
        {
            BaseAddress = new Uri("http://127.0.0.1:8080")
        };

        static ModuleTests()
        {
            // The host opens its log at the first request: earlier runs' logs and sessions go first.
            foreach (string storage in new[] { Site, Other }.Select(site => Path.Combine(site, "storage")))
            {
                if (Directory.Exists(storage))
                    Directory.Delete(storage, true);
            }
        }

        public ModuleTests()
        {
            // xUnit builds a new instance for each test, so every test starts with the single
            // grant of user 7 to /assets/storage/a.txt; user 8 has no grant.
            File.WriteAllText(Path.Combine(Site, "grants.txt"), "7 /assets/storage/a.txt\n");
        }

        [Fact]
        public async Task PathOutsideTheStorageUrlPassesThrough()
        {
            var response = Get("/index.txt", null, null);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("open\n", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GrantedUserGetsTheFileUnderSettingsWithQuotesAndALaterKey()
        {
            // Each request uses its own X-Forwarded-For address, so that a log pattern keyed on
            // that address matches only this request's block, because Log concatenates all of the
            // site's log files.
            var response = Get("/assets/storage/a.txt", "192.0.2.1", SignIn.Cookie(Site, "7", out _));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("guarded\n", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public void SessionFailuresGive404AndAnInformationBlock()
        {
            AssertDenied("192.0.2.2", null, "INFORMATION", "No session cookie for request '/assets/storage/a.txt'");
            // The storage URL in other letter case is guarded too: a case-insensitive file system serves it.
            AssertDenied("192.0.2.10", null, "INFORMATION", "No session cookie for request '/Assets/Storage/a.txt'", "/Assets/Storage/a.txt");

            string cookie = SignIn.Cookie(Site, "7", out _);
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(cookie)));
            // Putting "0" in front of the mac value changes only the MAC and leaves the iv and the
            // encrypted id valid.
            string tampered = Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Replace("\"mac\":\"", "\"mac\":\"0"))));
            AssertDenied("192.0.2.3", tampered, "INFORMATION", "Invalid session cookie MAC for request '/assets/storage/a.txt'");

            cookie = SignIn.Cookie(Site, "7", out string session);
            // The cookie stays valid but points at a session id whose file is gone.
            File.Delete(session);
            AssertDenied("192.0.2.4", cookie, "INFORMATION", "Session file '.*' does not exist");

            cookie = SignIn.Cookie(Site, "7", out session);
            // "a:0:{}" is an empty serialized array, so the file exists but holds no user_id.
            File.WriteAllText(session, "a:0:{}");
            AssertDenied("192.0.2.5", cookie, "INFORMATION", "Failed to find userId in session file '.*'");

            // SESSION_LIFETIME="60" in tests/site/.env, so 90 minutes is past it.
            cookie = SignIn.Cookie(Site, "7", out session);
            File.SetLastWriteTime(session, DateTime.Now.AddMinutes(-90));
            // The backslashes escape the pipe, which would otherwise split the regex into
            // alternatives.
            AssertDenied("192.0.2.6", cookie, "INFORMATION", "UserId of 7 \\| Session '[0-9a-f]{40}' has expired");
        }

        [Fact]
        public void UserWithoutAGrantGets404AndAWarningBlock()
        {
            AssertDenied("192.0.2.7", SignIn.Cookie(Site, "8", out _), "WARNING",
                "UserId of 8 does not have access to url '/assets/storage/a.txt'");
        }

        [Fact]
        public void CookieThatIsNotBase64Gives500AndAnErrorBlockWithTheRemoteAddress()
        {
            var response = Get("/assets/storage/a.txt", null, "garbage");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Matches(@"ERROR - [0-9/: ]+ : 127\.0\.0\.1\r?\nSystem\.FormatException", Log(Site));
        }

        [Fact]
        public void UnreachableDatabaseGives404AndDebugDenialsStayOutOfTheLogWithoutAppDebug()
        {
            var response = Get("/other/assets/storage/b.txt", "192.0.2.8", SignIn.Cookie(Other, "7", out _));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Matches(@"WARNING - [0-9/: ]+ : 192\.0\.2\.8\r?\nUserId of 7 does not have access to url '/other/assets/storage/b\.txt'", Log(Other));

            // This cookieless denial is expected to be left out of the log on the site without
            // APP_DEBUG, so its address must not appear anywhere in the log.
            Assert.Equal(HttpStatusCode.NotFound, Get("/other/assets/storage/b.txt", "192.0.2.9", null).StatusCode);
            Assert.DoesNotContain("192.0.2.9", Log(Other));
        }

        private static void AssertDenied(string client, string cookie, string level, string message, string path = "/assets/storage/a.txt")
        {
            var response = Get(path, client, cookie);
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Empty(response.Content.ReadAsStringAsync().Result);
            // The message is itself a regex (callers pass '.*' and escapes), and the dots of the
            // client address are escaped so they match only literal dots.
            Assert.Matches($@"{level} - [0-9/: ]+ : {client.Replace(".", "\\.")}\r?\n{message}\r?\n-+", Log(Site));
        }

        private static HttpResponseMessage Get(string path, string client, string cookie)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (client != null)
                request.Headers.Add("X-Forwarded-For", client);
            if (cookie != null)
                request.Headers.Add("Cookie", "laravel_session=" + cookie);
            // Blocking on Result keeps the helpers synchronous; each call waits for the full
            // response.
            return Client.SendAsync(request).Result;
        }

        private static string Log(string site)
        {
            string logs = Path.Combine(site, "storage", "logs");
            // A missing logs folder yields an empty string, so Matches fails and DoesNotContain
            // passes instead of either throwing.
            return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)) : string.Empty;
        }

        private static string Folder(string name)
        {
            // Goes three folders up from the test assembly's directory to reach the tests folder
            // that holds site and other.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", name));
        }
    }
}
