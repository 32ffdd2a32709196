/*
 * Drives the switching API against locals 1001 and 1002 and remotes 2001 and 2002. It checks each
 * outcome on the devices' Destinations or MultiviewWindows, on the WebSocket event stream, and in
 * the session and multicast-group listings. Connect wraps the connections endpoint, and
 * AssertPartner polls because device state changes only after the HTTP reply. The tests share one
 * fixture, so Dispose disconnects 2001 and clears 2002's virtual monitors after each test. Session
 * lookups take the last match because earlier tests leave older sessions behind.
 */
using KVM.Protocol.EnumCollection;
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using Xunit;

namespace API.Tests
{
    public class SwitchingBackend : Backend
    {
        public SwitchingBackend() : base(null, "1001:easy-local", "1002:mx-local", "2001:easy-remote", "2002:uvx-remote")
        {
        }
    }

    /// <summary>Switching, multiview, sessions, switch test.</summary>
    public class SwitchingTests : IClassFixture<SwitchingBackend>, IDisposable
    {
        private readonly SwitchingBackend backend;

        public SwitchingTests(SwitchingBackend backend)
        {
            this.backend = backend;
        }

        public void Dispose()
        {
            // xUnit creates a new test class instance for each test and disposes it afterwards, so
            // this reset runs after every test. The replies are ignored because the test may have
            // left nothing connected.
            backend.Post("Switching/disconnect", new { destinationIds = new[] { "2001" } });
            backend.Post("Switching/disconnectallvirtualmonitors?id=2002");
        }

        /// <summary>
        /// monitor defaults to empty and is always sent as a one-element monitorIds array. When no
        /// channels are given, params passes an empty array.
        /// </summary>
        private (HttpStatusCode Status, string Body) Connect(string local, string remote, string monitor = "", params string[] channels)
        {
            return backend.Post("Switching/connections", new { sourceId = local, destinationIds = new[] { remote }, channels, monitorIds = new[] { monitor } });
        }

        /// <summary>Waits until the stand-in extender reports that partner on that channel.</summary>
        private void AssertPartner(ulong partner, ulong extender, DestinationChannel channel)
        {
            Backend.WaitFor(() => backend.Device(extender).Destinations.TryGetValue(channel, out var destination) && destination.PartnerID == partner);
        }

        [Fact]
        public void ConnectionReachesBothExtendersJoinsTheGroupAndOpensASession()
        {
            // The socket is opened before the switch so that the event the switch raises can be
            // received.
            var socket = backend.ConnectWebSocket();

            Assert.Equal(HttpStatusCode.OK, Connect("1001", "2001").Status);
            AssertPartner(1001, 2001, DestinationChannel.Video);
            // The link runs both ways: the local's video goes to the remote, and the remote
            // becomes the local's USB HID partner.
            AssertPartner(2001, 1001, DestinationChannel.UsbHid);
            // The video destination must be a 239.1.0.x address, which lies in the IPv4 multicast
            // range.
            Assert.StartsWith("239.1.0.", new IPAddress(backend.Device(2001).Destinations[DestinationChannel.Video].DestinationIP).ToString());
            Assert.Contains("\"LocalExtenderId\":\"1001\",\"RemoteExtenderId\":\"2001\"", Backend.Receive(socket, "ExtendersConnected"));

            // First rather than Single, because earlier tests may have left other groups for 1001.
            // The first group found must list 2001 as its first passive extender.
            var group = Backend.Json(backend.Post("Extenders/getMCGroups").Body).GetProperty("MCGroups").EnumerateArray().First(g => g.GetProperty("ExtenderID").GetUInt64() == 1001);
            Assert.Equal(2001ul, group.GetProperty("PassiveExtenders")[0].GetUInt64());
            var session = Backend.Json(backend.Get("Users/sessions").Body).EnumerateArray().Last(s => s.GetProperty("remoteExtenderName").GetString() == "easy-remote 2001");
            Assert.False(session.GetProperty("sessionClosed").GetBoolean());
            Assert.Equal("easy-local 1001", session.GetProperty("currentPartnerExtenderName").GetString());

            // An unknown source id is refused with NotFound.
            Assert.Equal(HttpStatusCode.NotFound, Connect("9999", "2001").Status);
        }

        [Fact]
        public void SwitchingToAnotherLocalKeepsTheSessionAndLeavesTheOldGroup()
        {
            Connect("1001", "2001");
            // The remote switches to 1002 without a disconnect in between. The same session
            // continues with two history entries, and every group of 1001 must be left with no
            // passive extenders.
            Connect("1002", "2001");
            AssertPartner(1002, 2001, DestinationChannel.Video);

            var session = Backend.Json(backend.Get("Users/sessions").Body).EnumerateArray().Last(s => s.GetProperty("remoteExtenderName").GetString() == "easy-remote 2001");
            Assert.Equal("mx-local 1002", session.GetProperty("currentPartnerExtenderName").GetString());
            Assert.Equal(2, session.GetProperty("entryHistory").GetArrayLength());
            var groups = Backend.Json(backend.Post("Extenders/getMCGroups").Body).GetProperty("MCGroups").EnumerateArray();
            Assert.All(groups.Where(g => g.GetProperty("ExtenderID").GetUInt64() == 1001), g => Assert.Equal(0, g.GetProperty("PassiveExtenders").GetArrayLength()));
        }

        [Fact]
        public void CrossoverShowsTheLocalsVideoOnTheRemotesSecondInput()
        {
            // With only video requested, the crossover routes the local to the remote's Video1
            // channel instead of Video.
            var answer = backend.Post("Switching/connectionscrossover", new { sourceId = "1001", destinationIds = new[] { "2001" }, channels = new[] { "video" } });
            Assert.Equal(HttpStatusCode.OK, answer.Status);

            AssertPartner(1001, 2001, DestinationChannel.Video1);
            Assert.Contains("\"ConnectChanelVideo1\": true", backend.Get("Extenders/getExtenderInfo?id=2001").Body);
            // The crossover leaves USB HID off on 1001. The two changesettings calls restore USB
            // HID and audio on 1001, and Video on with Video1 off on 2001, because Dispose does
            // not reset these flags for the next test.
            Assert.Contains("\"ConnectChanelUSBHID\": false", backend.Get("Extenders/getExtenderInfo?id=1001").Body);
            backend.Post("Extenders/changesettings?id=1001", "{\"ConnectChanelUSBHID\":true,\"ConnectChanelAudio\":true}");
            backend.Post("Extenders/changesettings?id=2001", "{\"ConnectChanelVideo\":true,\"ConnectChanelVideo1\":false}");
        }

        [Fact]
        public void DisconnectClosesTheSessionWithItsReason()
        {
            Connect("1001", "2001");
            var socket = backend.ConnectWebSocket();

            Assert.Equal(HttpStatusCode.OK, backend.Post("Switching/disconnect", new { destinationIds = new[] { "2001" } }).Status);
            // A count of 0 means every channel of 2001 has been released.
            Backend.WaitFor(() => backend.Device(2001).Destinations.Count == 0);
            Assert.Contains("\"RemoteExtenderId\":\"2001\"", Backend.Receive(socket, "ExtendersDisconnected"));
            var session = Backend.Json(backend.Get("Users/sessions").Body).EnumerateArray().Last(s => s.GetProperty("remoteExtenderName").GetString() == "easy-remote 2001");
            Assert.True(session.GetProperty("sessionClosed").GetBoolean());
            Assert.Equal("Disconnected", session.GetProperty("reasonforClosing").GetString());
            // stopDate must be filled in, not merely present.
            Assert.NotEqual("", session.GetProperty("stopDate").GetString());
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/disconnect", new { destinationIds = new[] { "9999" } }).Status);
        }

        [Fact]
        public void MultiviewWindowsAreFilledAndClosed()
        {
            // Monitor ids 1 and 2 become keys of 2002's MultiviewWindows, each with its own
            // partner.
            Connect("1001", "2002", "1");
            Connect("1002", "2002", "2");
            Backend.WaitFor(() => backend.Device(2002).MultiviewWindows.Count == 2);
            Assert.Equal(1002ul, backend.Device(2002).MultiviewWindows[2].PartnerID);

            // Passing monitorIds closes only window 1, and window 2 must remain open.
            backend.Post("Switching/disconnect", new { destinationIds = new[] { "2002" }, monitorIds = new[] { "1" } });
            Backend.WaitFor(() => !backend.Device(2002).MultiviewWindows.ContainsKey(1));
            Assert.True(backend.Device(2002).MultiviewWindows.ContainsKey(2));

            Assert.Equal(HttpStatusCode.OK, backend.Post("Switching/disconnectallvirtualmonitors?id=2002").Status);
            Backend.WaitFor(() => backend.Device(2002).MultiviewWindows.Count == 0);
            // An unknown extender id gives NotFound.
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/disconnectallvirtualmonitors?id=9999").Status);
        }

        [Fact]
        public void SwitchTestSwitchesEveryRemoteToEveryLocalAndRestores()
        {
            // 2001 starts out connected to 1001 so the test can check that the switch test
            // restores this link.
            Connect("1001", "2001");
            Backend.WaitFor(() => backend.Device(2001).Destinations.ContainsKey(DestinationChannel.Video));

            // Two remotes times two locals gives the 4 switches the reply reports.
            Assert.Contains("4 switches", backend.Post("GlobalSettings/switchTest").Body);
            // The test waits for 2002's disconnect line in StubLog. 2002 had no partner before the
            // run, so it ends with a null VideoPartner, while 2001 returns to 1001.
            Backend.WaitFor(() => backend.StubLog.ToString().Contains("[2002] disconnected"));
            AssertPartner(1001, 2001, DestinationChannel.Video);
            Assert.Contains("\"VideoPartner\": null", backend.Get("Extenders/getExtenderInfo?id=2002").Body);
        }
    }
}
