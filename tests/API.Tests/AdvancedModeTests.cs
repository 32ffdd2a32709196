using KVM.Protocol.EnumCollection;
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace API.Tests
{
    public class AdvancedModeBackend : Backend
    {
        /// <summary>
        /// The base constructor writes this JSON as settings.json before the back end starts, and
        /// parses each extender argument into a stub device, e.g. "201:uvx-remote" becomes id 201
        /// with hardware 0x67 &lt;&lt; 16 | 0x8000 | 1.
        /// </summary>
        public AdvancedModeBackend() : base("{\"APIAdvancedMode\": true, \"ExtenderTTLTimerIntervall\": 600, \"ExtenderTTL\": 1200}", "101:easy-local", "201:uvx-remote", "2001:uvx-remote")
        {
        }
    }

    /// <summary>Raw get and set requests, responses and inform requests in API advanced mode.</summary>
    public class AdvancedModeTests : IClassFixture<AdvancedModeBackend>
    {
        private readonly AdvancedModeBackend backend;

        public AdvancedModeTests(AdvancedModeBackend backend)
        {
            this.backend = backend;
        }

        /// <summary>Waits for the response of that kind the extender sends and gives its parameters.</summary>
        private string[] Response(ulong extender, string kind)
        {
            // Select assigns each match to found while Any stops at the first one, so found holds
            // the first matching response of the poll that succeeded; WaitFor fails the test
            // before found could stay default.
            JsonElement found = default;
            Backend.WaitFor(() => Backend.Json(backend.Get("Response").Body).EnumerateArray()
                .Where(r => r.GetProperty("DeviceId").GetUInt64() == extender && r.GetProperty("Name").GetString() == kind)
                .Select(r => found = r).Any());
            // "Paramaters" is the property name as the back end's JSON spells it.
            return found.GetProperty("Paramaters").EnumerateArray().Select(p => p.GetString()).ToArray();
        }

        [Fact]
        public void StatusRequestsAreAnsweredAndTheResponsesForwardedOnce()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest").Status);
            Assert.Equal(HttpStatusCode.OK, backend.Post("SetRequest").Status);
            // A status request for one id should reach only that stub device, whose answer carries
            // its id as the first parameter.
            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/status?id=101").Status);
            Assert.Equal("101", Response(101, "ResponseStatusCommand")[0]);
            // Id 0 reaches every device on the stub's socket, and each answers under its own id.
            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/status?id=0").Status);
            Response(201, "ResponseStatusCommand");
            // Having been read once by Response, 201's status answer must not be handed out by a
            // second read.
            Assert.DoesNotContain("\"DeviceId\":201", backend.Get("Response").Body);
            Assert.Equal(HttpStatusCode.NotFound, backend.Get("GetRequest/status?id=9999").Status);
        }

        [Fact]
        public void DestinationIsSetAndGot()
        {
            // The test expects channel "3" to be kept by the stub under UsbHid.
            var set = backend.Post("SetRequest/destination", new { Id = "101", Dest_Ip = "127.0.0.5", Channel = "3" });
            Assert.Equal(HttpStatusCode.OK, set.Status);
            Backend.WaitFor(() => backend.Device(101).Destinations.ContainsKey(DestinationChannel.UsbHid));
            // IPAddress(long) takes the number's lowest byte as the first octet, so the round trip
            // only passes if DestinationIP keeps the address bytes in order from the low end.
            Assert.Equal("127.0.0.5", new IPAddress(backend.Device(101).Destinations[DestinationChannel.UsbHid].DestinationIP).ToString());

            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/destination?id=101").Status);
            // The stub answers from the destination kept by the set request above, so the channel
            // comes back by its enum name.
            Assert.Equal("UsbHid", Response(101, "ResponseGetRequestDestinationCommand")[0]);
        }

        [Fact]
        public void LoginIsSetAndTheLoggedInUserKept()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("SetRequest/login", new { Id = "201", IsLoggedIn = true, Username = "anna" }).Status);
            Assert.Equal("anna", Response(201, "ResponseSetRequestLoginCommand")[0]);
            // The extender properties route is expected to report the user taken from the login
            // the stub confirmed.
            Assert.Contains("\"LoggedInUser\": \"anna\"", backend.Post("Extenders/getExtenderProperties?id=201", new[] { "LoggedInUser" }).Body);
        }

        [Fact]
        public void MgsSetupIsSetAndGot()
        {
            var monitor = new { Id = "201", Index = "1", Active = true, X = 10, Y = 20, Width = 1280, Height = 1024, Monitor_Ip = "127.0.0.1", Usb_Dest_Ip = "127.0.0.1", mgsMulticastAddress = 4009754625u };
            Assert.Equal(HttpStatusCode.OK, backend.Post("SetRequest/set_request_mgs_setup", monitor).Status);
            Backend.WaitFor(() => backend.Device(201).MgsSetups.ContainsKey(1));

            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/get_request_mgs_setup?id=201&index=1").Status);
            // Index 1 and the posted X 10 and Y 20 must come back among the first four parameters
            // of the stub's answer.
            Assert.Equal(new[] { "1", "1", "10", "20" }, Response(201, "ResponseGetRequestMgsSetup").Take(4));
        }

        [Fact]
        public void MgsSetupGetToAnExtenderWithoutMouseGlideNSwitchLeavesResponsesWorking()
        {
            // 101 has no mouse glide & switch, so the stub drops this request and sends no answer;
            // the status round trip after it shows a missing answer does not block later
            // responses.
            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/get_request_mgs_setup?id=101").Status);
            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/status?id=101").Status);
            Response(101, "ResponseStatusCommand");
            Assert.Equal(HttpStatusCode.OK, backend.Get("Response").Status);
        }

        [Fact]
        public void MultiviewSetupIsSetAndGot()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("SetRequest/set_request_mvc_setup", new { Id = "2001", Index = "2", VideoIp = "239.1.0.1", Usb_Dest_Ip = "127.0.0.1" }).Status);
            Backend.WaitFor(() => backend.Device(2001).MultiviewWindows.ContainsKey(2));

            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/get_request_mvc_setup?id=2001&index=2").Status);
            // the addresses as the extenders take them: their bytes read as a little endian number
            Assert.Equal(new[] { "2", "16777711", "16777343" }, Response(2001, "ResponseGetRequestMvcSetup"));
        }

        [Fact]
        public void SettingIsSetAndGot()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("SetRequest/set_request_setting", new { Id = "101", Key = "brightness", Type = "1", Int = "80" }).Status);
            Backend.WaitFor(() => backend.Device(101).Settings.ContainsKey("brightness"));

            // This route takes the id and the key as one JSON object, escaped into the id query
            // parameter.
            Assert.Equal(HttpStatusCode.OK, backend.Get("GetRequest/get_request_Setting?id=" + Uri.EscapeDataString("{\"Id\":\"101\",\"Key\":\"brightness\"}")).Status);
            // The type posted as "1" comes back named "Int", with the value as text.
            Assert.Equal(new[] { "brightness", "Int", "80" }, Response(101, "ResponseGetRequestSetting"));
        }

        [Fact]
        public void ShareListIsSet()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("SetRequest/set_request_sharelist", new { Id = "101", PageNo = "1", PageMax = "2", Length = "1", Name = "Desk" }).Status);
            Backend.WaitFor(() => backend.Device(101).ShareList.SequenceEqual(new[] { "Desk" }));
            // The set request's answer carries the ack flag and the set request's sub command.
            Assert.Equal(new[] { "True", "6" }, Response(101, "ResponseSetRequestCommand"));
        }

        [Fact]
        public void InformRequestsAreForwardedOneItemEachThenCleared()
        {
            // Reading once first drains inform requests left from earlier tests, since a read
            // clears them.
            backend.Get("InformRequest");
            // The stub picks InformRequestGetDeviceListCommand by name and fills its own writable
            // properties in order from "2" and "desk"; the "not sent" text it returns is ignored
            // here.
            backend.Stub.SendInformRequest("101 GetDeviceList 2 desk");
            backend.Stub.SendInformRequest("201 UserSelect 1 4");
            string[] items = null;
            // The two inform requests may arrive across separate reads, so reads are gathered
            // until both are in hand.
            Backend.WaitFor(() => (items = Backend.Json(backend.Get("InformRequest").Body).EnumerateArray().Select(i => i.ToString()).ToArray()).Length > 0);
            if (items.Length < 2)
            {
                Backend.WaitFor(() => (items = items.Concat(Backend.Json(backend.Get("InformRequest").Body).EnumerateArray().Select(i => i.ToString())).ToArray()).Length == 2);
            }
            Assert.Contains("{\"DeviceId\":101,\"Name\":\"InformRequestGetDeviceListCommand\",\"Paramaters\":[\"2\",\"desk\"]}", items);
            Assert.Contains("{\"DeviceId\":201,\"Name\":\"InformRequestUserSelectCommand\",\"Paramaters\":[\"1\",\"4\"]}", items);
            // Once both have been read, the list is empty.
            Assert.Equal("[]", backend.Get("InformRequest").Body);
        }

        [Fact]
        public void RoutesOfTheNormalModeConflict()
        {
            // With advanced mode on, routes of the normal mode are expected to answer Conflict
            // instead of acting.
            Assert.Equal(HttpStatusCode.Conflict, backend.Get("Extenders").Status);
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("Switching/connections", new { sourceId = "101", destinationIds = new[] { "201" }, channels = new string[0] }).Status);
        }
    }
}
