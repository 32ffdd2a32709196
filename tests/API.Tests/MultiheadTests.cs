/*
 * Creates, edits and removes multihead groups over the Extenders routes, checking the in-memory
 * list, the database rows and their survival across a restart. Dispose runs after each test and
 * removes every group, so Create can take the single listed group as the one it just made. A group
 * keeps only the extenders of its own side, and it holds them in the posted order.
 */
using Database;
using KVM.Protocol.EnumCollection;
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace API.Tests
{
    public class MultiheadBackend : Backend
    {
        public MultiheadBackend() : base(null, "1001:easy-local", "2001:easy-remote", "2002:easy-remote")
        {
        }
    }

    /// <summary>Multihead groups.</summary>
    public class MultiheadTests : IClassFixture<MultiheadBackend>, IDisposable
    {
        private readonly MultiheadBackend backend;

        public MultiheadTests(MultiheadBackend backend)
        {
            this.backend = backend;
        }

        public void Dispose()
        {
            foreach (var group in Groups())
            {
                backend.Post($"Extenders/removemultiheadgroup?id={group.GetProperty("id").GetString()}");
            }
        }

        private JsonElement[] Groups() => Backend.Json(backend.Get("Extenders/getmultiheadgroups").Body).EnumerateArray().ToArray();

        /// <summary>
        /// Posts a new group with an empty id, asserts 200 and returns the id the backend gave the
        /// group.
        /// </summary>
        private string Create(string type, params string[] extenders)
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("Extenders/addmultiheadgroup", new { id = "", name = "Desk", type, extenders }).Status);
            return Groups().Single().GetProperty("id").GetString();
        }

        /// <summary>
        /// Joins the member ids with commas so that a group can be compared with a plain string.
        /// </summary>
        private static string Members(JsonElement group) => string.Join(",", group.GetProperty("extenders").EnumerateArray().Select(e => e.GetString()));

        [Fact]
        public void GroupTakesTheExtendersOfItsSideAndIsSavedWithTheirIndices()
        {
            // 1001 is local and is left out of the Remote group. The remote members keep their
            // posted order, 2002 at index 0 and 2001 at index 1.
            string id = Create("Remote", "2002", "1001", "2001");

            Assert.Equal("2002,2001", Members(Groups().Single()));
            using (var db = new SwitchingManagerContext())
            {
                Assert.Equal(new ulong[] { 2002, 2001 }, db.ExtenderIndexes.OrderBy(e => e.Index).Select(e => e.ExtenderId));
            }
            // An extender that belongs to a group cannot be deleted, so the request gives 409.
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("Extenders/deleteById?id=2002").Status);

            backend.Restart();
            var group = Groups().Single();
            Assert.Equal(id, group.GetProperty("id").GetString());
            Assert.Equal("Remote", group.GetProperty("type").GetString());
            Assert.Equal("2002,2001", Members(group));
        }

        [Fact]
        public void BadTypeOrUnknownExtenderIsRefused()
        {
            // An unknown type or an unknown extender gives 400 and creates nothing.
            Assert.Equal(HttpStatusCode.BadRequest, backend.Post("Extenders/addmultiheadgroup", new { id = "", name = "x", type = "Sideways", extenders = new[] { "2001" } }).Status);
            Assert.Equal(HttpStatusCode.BadRequest, backend.Post("Extenders/addmultiheadgroup", new { id = "", name = "x", type = "Remote", extenders = new[] { "9999" } }).Status);
            Assert.Empty(Groups());
        }

        [Fact]
        public void EditingRenamesChangesMembersAndDropsConnections()
        {
            string id = Create("Remote", "2001", "2002");
            // 2002 is first connected to 1001, so that dropping it from the group can be seen: its
            // destinations become empty once the edit goes through.
            backend.Post("Switching/connections", new { sourceId = "1001", destinationIds = new[] { "2002" }, channels = new string[0] });
            Backend.WaitFor(() => backend.Device(2002).Destinations.ContainsKey(DestinationChannel.Video));

            // Posting with the existing id edits the group instead of adding a new one.
            Assert.Equal(HttpStatusCode.OK, backend.Post("Extenders/addmultiheadgroup", new { id, name = "Desk 2", type = "Remote", extenders = new[] { "2001" } }).Status);
            Backend.WaitFor(() => backend.Device(2002).Destinations.Count == 0);
            var group = Groups().Single();
            Assert.Equal("Desk 2", group.GetProperty("name").GetString());
            Assert.Equal("2001", Members(group));
            using var db = new SwitchingManagerContext();
            Assert.Equal("Desk 2", db.MultiheadGroups.Single().Name);
            Assert.Equal(2001ul, db.ExtenderIndexes.Single().ExtenderId);
        }

        [Fact]
        public void RemovedGroupIsGoneFromMemoryAndDatabase()
        {
            string id = Create("Remote", "2001", "2002");

            Assert.Equal(HttpStatusCode.OK, backend.Post($"Extenders/removemultiheadgroup?id={id}").Status);
            Assert.Empty(Groups());
            // The former member's info no longer names a group, and its index row is gone from the
            // database.
            Assert.Contains("\"MultiheadGroup\": null", backend.Get("Extenders/getExtenderInfo?id=2001").Body);
            using (var db = new SwitchingManagerContext())
            {
                Assert.Empty(db.ExtenderIndexes);
            }
            Assert.Equal(HttpStatusCode.NotFound, backend.Post($"Extenders/removemultiheadgroup?id={id}").Status);
        }

        [Fact]
        public void GroupAssignmentTakesTheOtherMembersAlong()
        {
            Create("Remote", "2001", "2002");
            var group = Backend.Json(backend.Post("RoleBased/creategroup", new { Name = "Pair", ViewOnly = false }).Body).GetProperty("id").GetInt64();

            // Assigning one member of a multihead group to a permission group brings the other
            // member along, giving two extenders. Removing the other member then takes both out
            // again.
            backend.Post("RoleBased/assignextenderstogroup", new { ExtenderIDs = new[] { 2001 }, GroupID = group });
            Assert.Equal(2, Backend.Json(backend.Get($"RoleBased/getgroupbyid?id={group}").Body).GetProperty("extenders").GetArrayLength());
            backend.Delete("RoleBased/removeextendersfromgroup", new { ExtenderIDs = new[] { 2002 }, GroupID = group });
            Assert.Equal(0, Backend.Json(backend.Get($"RoleBased/getgroupbyid?id={group}").Body).GetProperty("extenders").GetArrayLength());
        }
    }
}
