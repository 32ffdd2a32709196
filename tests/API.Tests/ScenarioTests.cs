/*
 * Exercises the scenario endpoints against a backend with local 1001 and remotes 2001 and 2002.
 * One test saves the live connections under a name. The other saves, applies and deletes a
 * scenario it spells out itself. Both read results back from GET Scenario through the Scenario
 * helper, and both expect a second save under the same name to return Conflict. The class shares
 * one fixture, so the names Morning and Evening must stay distinct for the Single lookups to find
 * exactly one match.
 */
using KVM.Protocol.EnumCollection;
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace API.Tests
{
    public class ScenarioBackend : Backend
    {
        /// <summary>
        /// Each string pairs a device id with its kind, and the tests address devices by these ids,
        /// as in Device(2002).
        /// </summary>
        public ScenarioBackend() : base(null, "1001:easy-local", "2001:easy-remote", "2002:easy-remote")
        {
        }
    }

    /// <summary>Scenarios.</summary>
    public class ScenarioTests : IClassFixture<ScenarioBackend>
    {
        private readonly ScenarioBackend backend;

        public ScenarioTests(ScenarioBackend backend)
        {
            this.backend = backend;
        }

        /// <summary>
        /// Single throws when no scenario or more than one has that name, so a missing or
        /// duplicated save fails here.
        /// </summary>
        private JsonElement Scenario(string name) => Backend.Json(backend.Get("Scenario").Body).EnumerateArray().Single(s => s.GetProperty("name").GetString() == name);

        [Fact]
        public void CurrentConnectionsAreSavedForTheUser()
        {
            // The connection is made first so that saveactual has a live link to capture; this
            // post's status is not checked.
            backend.Post("Switching/connections", new { sourceId = "1001", destinationIds = new[] { "2001" }, channels = new string[0] });

            Assert.Equal(HttpStatusCode.OK, backend.Post("Scenario/saveactual?name=Morning").Status);
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("Scenario/saveactual?name=Morning").Status);
            var connection = Scenario("Morning").GetProperty("connections").EnumerateArray().Single(c => c.GetProperty("remoteId").GetString() == "2001");
            Assert.Equal("1001", connection.GetProperty("localId").GetString());
            Assert.True(connection.GetProperty("connectVideo0").GetBoolean());

            // Run as identity 5 with role "User", the list must be the literal "[]", so the
            // scenario saved above is not visible to that identity.
            Assert.Equal("[]", backend.As(5, "User", () => backend.Get("Scenario").Body));
        }

        [Fact]
        public void GivenConnectionsAreSavedAppliedAndDeleted()
        {
            // AccessMode 1 must come back as ViewOnly in the extender info below, and no audio
            // flag is set, so the audio channel must stay unconnected.
            var scenario = new { Name = "Evening", Connections = new[] { new { LocalId = "1001", RemoteId = "2002", AccessMode = 1, ConnectVideo0 = true, ConnectUsbHid = true } } };
            Assert.Equal(HttpStatusCode.OK, backend.Post("Scenario/savesub", scenario).Status);
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("Scenario/savesub", scenario).Status);
            var id = Scenario("Evening").GetProperty("id").GetUInt64();

            Assert.Equal(HttpStatusCode.OK, backend.Post($"Scenario/apply?id={id}").Status);
            // The device changes state after the HTTP reply, so the test polls until video appears
            // before it reads the partner.
            Backend.WaitFor(() => backend.Device(2002).Destinations.ContainsKey(DestinationChannel.Video));
            Assert.Equal(1001ul, backend.Device(2002).Destinations[DestinationChannel.Video].PartnerID);
            Assert.False(backend.Device(2002).Destinations.ContainsKey(DestinationChannel.Audio));
            Assert.Contains("\"AccessMode\": \"ViewOnly\"", backend.Get("Extenders/getExtenderInfo?id=2002").Body);
            // An id that matches no scenario gives NotFound, and so does deleting the same id a
            // second time.
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Scenario/apply?id=999").Status);

            Assert.Equal(HttpStatusCode.OK, backend.Delete($"Scenario/delete?id={id}").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Delete($"Scenario/delete?id={id}").Status);
            Assert.DoesNotContain("Evening", backend.Get("Scenario").Body);
        }
    }
}
