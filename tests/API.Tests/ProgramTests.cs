/*
 * Checks the program-wide routes on a backend started with no extenders. These cover the version,
 * authentication, the bearer-token requirement, global settings and their file, the websocket
 * greeting, network interfaces, licences, roles, and routes that refuse while a mode is off.
 * Global settings are written to the backend's folder and read back after a restart. All tests
 * share the one backend, so a settings change made by one test remains for the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace API.Tests
{
    public class ProgramBackend : Backend
    {
        public ProgramBackend() : base(null)
        {
        }
    }

    /// <summary>Program, settings, licences, users.</summary>
    public class ProgramTests : IClassFixture<ProgramBackend>
    {
        private readonly ProgramBackend backend;

        public ProgramTests(ProgramBackend backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void ApiGivesVersionAndSystem()
        {
            var version = backend.Get("Api");
            Assert.Equal(HttpStatusCode.OK, version.Status);
            Assert.Matches(@"\d+\.\d+", version.Body);
            Assert.False(string.IsNullOrWhiteSpace(backend.Get("Api/systemVersion").Body));
        }

        [Fact]
        public void AuthenticateRefusesEveryRequestWhileTheApiTokenLicenceIsOff()
        {
            // The four requests vary BaseNumber and ApiKey: no key, a plain key, a wrong key and a
            // hashed one. Without the API token licence each must get the same 400 and the same
            // bad-login message.
            var requests = new object[]
            {
                new { Username = "admin", Password = "admin", BaseNumber = 200 },
                new { Username = "admin", Password = "admin", BaseNumber = 50, ApiKey = "key" },
                new { Username = "admin", Password = "admin", BaseNumber = 200, ApiKey = "not the key" },
                // the SHA-256 of "6", that is of (200 >> 6) * 2
                new { Username = "admin", Password = "admin", BaseNumber = 200, ApiKey = "E7F32096770751EBBC01FDD3C9089A38F4CA5F71C74AEA67D67921709B124178" }
            };
            foreach (var request in requests)
            {
                var answer = backend.Post("Users/authenticate", request);
                Assert.Equal(HttpStatusCode.BadRequest, answer.Status);
                Assert.Contains("Username or password is incorrect", answer.Body);
            }
        }

        [Fact]
        public void RoutesNeedABearerToken()
        {
            // A new client from the factory carries no bearer token, unlike the one behind
            // backend.Get, so the request gives 401.
            var client = backend.Factory.CreateClient();
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("GlobalSettings").Result.StatusCode);
        }

        [Fact]
        public void GlobalSettingsAreSetSavedAndSurviveARestart()
        {
            // NetworkInterfaceName is given as an IPv4 address. settings.json stores the
            // interface's name, lo for loopback, and GlobalSettings gives the address back.
            var set = backend.Post("GlobalSettings", new { ExtenderTTL = 30, NetworkInterfaceName = "127.0.0.1", FallbackScenarioName = "Morning" });
            Assert.Equal(HttpStatusCode.OK, set.Status);
            Assert.Contains("\"NetworkInterfaceName\": \"lo\"", File.ReadAllText(Path.Combine(backend.Folder, "settings.json")));

            backend.Restart();
            var settings = Backend.Json(backend.Get("GlobalSettings").Body);
            Assert.Equal(30, settings.GetProperty("extenderTTL").GetInt32());
            Assert.Equal("Morning", settings.GetProperty("fallbackScenarioName").GetString());
            Assert.Equal("127.0.0.1", settings.GetProperty("networkInterfaceName").GetString());
            // extenderAutoAdd is expected to be true even though the request did not set it.
            Assert.True(settings.GetProperty("extenderAutoAdd").GetBoolean());
        }

        [Fact]
        public void WebsocketClientsGetTheirIdThenEvents()
        {
            // The first message after connecting names the client as WebClient followed by digits.
            var socket = backend.ConnectWebSocket(out string idMessage);
            Assert.Matches("^\\{\"Event\":\"id\",\"Data\":\"WebClient\\d+\"\\}$", idMessage);

            // Any GlobalSettings post is broadcast to websocket clients as a GlobalSettings event.
            backend.Post("GlobalSettings", new { ExtenderAutoAdd = true });
            Backend.Receive(socket, "GlobalSettings");
        }

        [Fact]
        public void InterfacesListTheMachinesIPv4Addresses()
        {
            Assert.Contains("\"127.0.0.1\"", backend.Get("GlobalSettings/interfaces").Body);
        }

        [Fact]
        public void LicencesStayOffWhateverKeysAreGiven()
        {
            // Every key is accepted with 200, yet every licence flag stays false and
            // allowedAdminsLicense stays 1.
            var keys = new { APIKey = "1234", RedundancyKey = "1234", NotifyOverSystemKey = "1", HealthStateKey = "1", AllowedEPKey = "1", AllowedAdminsKey = "1", SwitchingManagerKey = "1" };
            Assert.Equal(HttpStatusCode.OK, backend.Post("License/unlocklicenseKey", keys).Status);

            var licences = Backend.Json(backend.Get("License/getlicensesUnlock").Body);
            // pcMacAddress is six upper-case hex pairs joined by hyphens.
            Assert.Matches("^([0-9A-F]{2}-){5}[0-9A-F]{2}$", licences.GetProperty("pcMacAddress").GetString());
            foreach (var flag in new[] { "apiLicense", "redundancyLicense", "notifyOverSystemLicense", "healthStateLicense", "switchingManagerLicense" })
            {
                Assert.False(licences.GetProperty(flag).GetBoolean());
            }
            Assert.Equal(1u, licences.GetProperty("allowedAdminsLicense").GetUInt32());
        }

        [Fact]
        public void HardwareLicenceRequestIsWrittenToTheSettingsFolder()
        {
            // The request is written to hardwareLicenseRequest.json in the backend's folder with
            // the extender id and the requested licence names.
            Assert.Equal(HttpStatusCode.OK, backend.Post("License/hwlicensesrequest", new { ExtenderID = "1001", Licenses = new[] { "Multiview" } }).Status);

            string written = File.ReadAllText(Path.Combine(backend.Folder, "hardwareLicenseRequest.json"));
            Assert.Contains("\"ExtenderID\": \"1001\"", written);
            Assert.Contains("Multiview", written);
        }

        [Fact]
        public void RolesAreAddedAndRenamed()
        {
            // A role with an empty id is added. Posting the same id with a new name and level
            // renames it, and an unknown id gives 404. securityLevel travels as a string.
            backend.Post("Users/addrole", new { id = "", name = "Operator", securityLevel = "3" });
            var role = Backend.Json(backend.Get("Users/roles").Body).EnumerateArray().Single(r => r.GetProperty("name").GetString() == "Operator");

            Assert.Equal(HttpStatusCode.OK, backend.Post("Users/addrole", new { id = role.GetProperty("id").GetString(), name = "Supervisor", securityLevel = "5" }).Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Users/addrole", new { id = Guid.NewGuid().ToString(), name = "None", securityLevel = "1" }).Status);
            var roles = backend.Get("Users/roles").Body;
            Assert.Contains("\"name\":\"Supervisor\",\"securityLevel\":\"5\"", roles);
            Assert.DoesNotContain("Operator", roles);
        }

        [Fact]
        public void SwitchTestWithoutExtendersHasNothingToSwitch()
        {
            // With no extenders, the switch test answers with the text Nothing to switch.
            Assert.Contains("Nothing to switch", backend.Post("GlobalSettings/switchTest").Body);
        }

        [Fact]
        public void AdvancedModeRoutesConflictWhileItIsOff()
        {
            // While advanced mode is off these routes give 409, but GetRequest/status gives 404
            // instead.
            Assert.Equal(HttpStatusCode.Conflict, backend.Get("Response").Status);
            Assert.Equal(HttpStatusCode.Conflict, backend.Get("InformRequest").Status);
            Assert.Equal(HttpStatusCode.Conflict, backend.Get("GetRequest/destination?id=101").Status);
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("SetRequest/login", new { Id = "101", IsLoggedIn = true, Username = "anna" }).Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Get("GetRequest/status?id=101").Status);
        }

        [Fact]
        public void DebugMakesTheDebugUserAdmin()
        {
            // Users/debug is expected to set isAdmin on the static Startup.debugUser.
            Assert.Equal(HttpStatusCode.OK, backend.Post("Users/debug").Status);
            Assert.True(Startup.debugUser.isAdmin);
        }
    }
}
