/*
 * Creates, replaces and deletes mouse glide & switch configurations through the Switching routes.
 * The tests check that every member extender receives the setup, that the database keeps it and
 * that a restart reloads it. They also list, rename and apply the scalable configurations the
 * fixture gives extenders 3001 and 3002. xUnit builds a new MgsTests for each test and calls
 * Dispose after it, which deletes every configuration, so each test starts with none while the
 * backend itself is shared.
 */
using Database;
using KVM.Protocol.Classes.Features;
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace API.Tests
{
    public class MgsBackend : Backend
    {
        /// <summary>
        /// A third part after the name lists the extender's scalable configurations in order, here
        /// Wall at index 0 and Split at index 1.
        /// </summary>
        public MgsBackend() : base(null, "3001:sc-local:Wall,Split", "3002:sc-local:Wall,Split", "4001:mx-remote", "1001:easy-local")
        {
        }
    }

    /// <summary>Mouse glide &amp; switch and scalable configurations.</summary>
    public class MgsTests : IClassFixture<MgsBackend>, IDisposable
    {
        private readonly MgsBackend backend;

        public MgsTests(MgsBackend backend)
        {
            this.backend = backend;
        }

        public void Dispose()
        {
            foreach (var configuration in Configurations())
            {
                backend.Post($"Switching/deletemgsconfig?id={configuration.GetProperty("ID").GetString()}");
            }
        }

        private JsonElement[] Configurations() => Backend.Json(backend.Get("Switching/getmgsconfig").Body).EnumerateArray().ToArray();

        /// <summary>
        /// Builds one 1920x1080 monitor entry for an extender at a horizontal offset, so two
        /// monitors side by side use offsets 0 and 1920.
        /// </summary>
        private static object Monitor(string extender, int x) => new { ExtenderId = extender, hasUSB = true, width = 1920, height = 1080, xOffset = x, yOffset = 0 };

        [Fact]
        public void ConfigurationIsSavedAndSentToEveryMember()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("Switching/mgs?name=Desk", new[] { Monitor("3001", 0), Monitor("4001", 1920) }).Status);

            // Every member gets the whole list of setups. So 4001 ends up with two, and the second
            // setup on 3001 describes 4001 at x 1920.
            Backend.WaitFor(() => backend.Device(4001).MgsSetups.Count == 2);
            var second = backend.Device(3001).MgsSetups[1];
            Assert.Equal(4001ul, second.VirtualMonitor.ExtenderId);
            Assert.Equal(1920, second.VirtualMonitor.X);
            Assert.Contains("multicast 239.2.0.1", backend.StubLog.ToString());
            using (var db = new SwitchingManagerContext())
            {
                // In MonitorId order, the database rows follow the order in which the monitors
                // were posted.
                Assert.Equal(new ulong[] { 3001, 4001 }, db.VirtualMonitors.OrderBy(m => m.MonitorId).Select(m => m.ExtenderId));
            }
            Assert.Contains("\"ExtenderId\": 4001", backend.Post("Extenders/getMSGConfigs").Body);

            // deactivated monitors sent to one extender leave the configuration's own active
            MGSConfiguration.UpdateMGSConfiguredMonitor(3001, MGSConfiguration.AllMGSConfigurations.Single(), true, false);
            Backend.WaitFor(() => backend.Device(3001).MgsSetups[1].VirtualMonitor.active == 0);
            Assert.All(Configurations().Single().GetProperty("ConfiguredVirtualMonitors").EnumerateArray(), m => Assert.Equal(1, m.GetProperty("active").GetInt32()));

            // After a restart the configuration is read back from the database with its name and
            // both monitors.
            backend.Restart();
            var configuration = Configurations().Single();
            Assert.Equal("Desk", configuration.GetProperty("Name").GetString());
            Assert.Equal(2, configuration.GetProperty("ConfiguredVirtualMonitors").GetArrayLength());
        }

        [Fact]
        public void ConfigurationNeedsANameMonitorsAndMouseGlideExtenders()
        {
            // A blank name, a missing body or an unknown id each give 404. An extender that is not
            // a mouse glide device, 1001 here, gives 500. None of these leave a configuration
            // behind.
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/mgs?name=", new[] { Monitor("3001", 0) }).Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/mgs?name=Desk").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Post($"Switching/mgs?id={Guid.NewGuid()}&name=Desk", new[] { Monitor("3001", 0) }).Status);
            Assert.Equal(HttpStatusCode.InternalServerError, backend.Post("Switching/mgs?name=Desk", new[] { Monitor("1001", 0) }).Status);
            Assert.Empty(Configurations());
        }

        [Fact]
        public void ConfigurationIsReplacedThenDeleted()
        {
            backend.Post("Switching/mgs?name=Desk", new[] { Monitor("3001", 0), Monitor("4001", 1920) });
            var old = Configurations().Single();
            string id = old.GetProperty("ID").GetString();

            // Posting with an existing id replaces that configuration: the name and members
            // change, but the multicast address is kept.
            Assert.Equal(HttpStatusCode.OK, backend.Post($"Switching/mgs?id={id}&name=Wall", new[] { Monitor("3002", 0) }).Status);
            var replaced = Configurations().Single();
            Assert.Equal("Wall", replaced.GetProperty("Name").GetString());
            Assert.Equal(old.GetProperty("MgsMulticastAddress").GetUInt32(), replaced.GetProperty("MgsMulticastAddress").GetUInt32());
            Assert.Equal(3002ul, replaced.GetProperty("ConfiguredVirtualMonitors")[0].GetProperty("ExtenderId").GetUInt64());

            Assert.Equal(HttpStatusCode.OK, backend.Post($"Switching/deletemgsconfig?id={id}").Status);
            Assert.Empty(Configurations());
            using var db = new SwitchingManagerContext();
            // Deleting the configuration also removes it and its virtual monitors from the
            // database.
            Assert.Empty(db.MouseGlideSwitchConfigurations);
            Assert.Empty(db.VirtualMonitors);
        }

        [Fact]
        public void ScalableConfigurationsAreListedRenamedAndApplied()
        {
            var configurations = Backend.Json(backend.Get("Switching/getscalableconfigs?id=3001").Body);
            Assert.Equal(new[] { "Wall", "Split" }, configurations.EnumerateArray().Select(c => c.GetProperty("name").GetString()));
            // An extender without scalable configurations gives 409, and an unknown extender gives
            // 404.
            Assert.Equal(HttpStatusCode.Conflict, backend.Get("Switching/getscalableconfigs?id=1001").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Get("Switching/getscalableconfigs?id=9999").Status);

            Assert.Equal(HttpStatusCode.OK, backend.Post("Switching/renamescalableconfig", new { ExtenderID = 3001, Index = 1, Name = "Quad" }).Status);
            Assert.Contains("\"name\":\"Quad\"", backend.Get("Switching/getscalableconfigs?id=3001").Body);

            backend.Post("Switching/mgs?name=Desk", new[] { Monitor("3001", 0), Monitor("3002", 1920) });
            // Applying a scalable configuration on 3001 is also expected to reach 3002, the other
            // member of the Desk configuration just made. The test waits for 3002's line and then
            // checks 3001's. Index 7 lies beyond the two configurations and gives 404.
            Assert.Equal(HttpStatusCode.OK, backend.Post("Switching/applyscalableconfig?id=3001&index=1").Status);
            Backend.WaitFor(() => backend.StubLog.ToString().Contains("[3002] scalable configuration 1 (Split) applied"));
            Assert.Contains("[3001] scalable configuration 1 (Split) applied", backend.StubLog.ToString());
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/applyscalableconfig?id=3001&index=7").Status);
        }
    }
}
