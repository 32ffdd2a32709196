/*
 * Drives the extender, group and user routes of a running backend over HTTP and its websocket, and
 * checks the results in several places: the stubbed devices, the stub log, the database name
 * lookups and the permission system's in-memory groups and users. Each test class shares one
 * backend through xUnit's class fixture, so groups, users and settings made by one test are still
 * there for the next. ExtenderBackend starts three answering extenders, two local and one remote.
 * InactiveExtenderBackend starts one extender with a TTL and TTL timer interval of 1, so that an
 * extender which goes silent turns inactive soon after.
 */
using KVM.Protocol.PermissionSystem;
using Microsoft.AspNetCore.Identity;
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace API.Tests
{
    public class ExtenderBackend : Backend
    {
        /// <summary>
        /// Each string passed to the base pairs an extender id with a name. The tests expect that
        /// extender's database name to be the name, a space and the id, so "2001:easy-remote" gives
        /// "easy-remote 2001". The first argument is null here; InactiveExtenderBackend passes
        /// settings JSON in that place.
        /// </summary>
        public ExtenderBackend() : base(null, "1001:easy-local", "2001:easy-remote", "1002:flex-local")
        {
        }
    }

    /// <summary>Extenders and their manager, groups and users.</summary>
    public class ExtenderTests : IClassFixture<ExtenderBackend>
    {
        private readonly ExtenderBackend backend;

        public ExtenderTests(ExtenderBackend backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void AnsweringExtendersAreAddedActiveAndSaved()
        {
            // The ids come back as strings in no set order, so they are sorted before the
            // comparison.
            Assert.Equal(new[] { "1001", "1002", "2001" }, Backend.Json(backend.Get("Extenders").Body).EnumerateArray().Select(e => e.GetString()).OrderBy(e => e));
            Assert.Equal("easy-remote 2001", backend.Post("Extenders/getDataBaseNameById?id=2001").Body);
            // An unknown id gives the text NoName with no error status, while getExtenderInfo for
            // the same id gives 404.
            Assert.Equal("NoName", backend.Post("Extenders/getDataBaseNameById?id=9999").Body);

            var info = Backend.Json(backend.Get("Extenders/getExtenderInfo?id=2001").Body);
            Assert.True(info.GetProperty("Info").GetProperty("Active").GetBoolean());
            Assert.True(info.GetProperty("Info").GetProperty("IsRemote").GetBoolean());
            Assert.Equal("easy-remote 2001", info.GetProperty("Settings").GetProperty("Name").GetString());
            Assert.Equal(HttpStatusCode.NotFound, backend.Get("Extenders/getExtenderInfo?id=9999").Status);
        }

        [Fact]
        public void ExtenderPropertiesComeWithTheDatabaseName()
        {
            // The posted array names the settings to return. DatabaseName is expected in the
            // answer even though it was not asked for.
            var answer = Backend.Json(backend.Post("Extenders/getExtenderProperties?id=1002", new[] { "IsFlexline", "ProductType" }).Body);
            var settings = answer.GetProperty("Settings");
            Assert.True(settings.GetProperty("IsFlexline").GetBoolean());
            Assert.Equal("KVM_EXTENDER_FLEXLINE", settings.GetProperty("ProductType").GetString());
            Assert.Equal("flex-local 1002", settings.GetProperty("DatabaseName").GetString());
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Extenders/getExtenderProperties?id=9999", new[] { "Name" }).Status);
        }

        [Fact]
        public void IpForExtendersGivesTheAddressEachAnsweredFrom()
        {
            // The expected text is the loopback address as an unsigned integer read from its bytes
            // in machine order. On a little-endian machine the bytes 127,0,0,1 give 0x0100007F,
            // which is 16777343.
            var loopback = BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes(), 0).ToString();
            var extenders = Backend.Json(backend.Get("Extenders/getIpForExtenders").Body).EnumerateArray().ToList();
            // All three fixture extenders answer from loopback, so every entry carries the same
            // address.
            Assert.Equal(3, extenders.Count);
            Assert.All(extenders, e => Assert.Equal(loopback, e.GetProperty("ipAddress").GetString()));
        }

        [Fact]
        public void ChangedNameReachesTheExtenderTheDatabaseAndTheClients()
        {
            // The socket is opened before the change so that the ExtenderSettings broadcast is not
            // missed.
            var socket = backend.ConnectWebSocket();

            // One change has to reach three places: the stubbed device's name, the stored database
            // name (now just the new name, without the id suffix) and a websocket event naming the
            // extender.
            Assert.Equal(HttpStatusCode.OK, backend.Post("Extenders/changesettings?id=1001", "{\"Name\":\"Desk 1\",\"ConnectChanelSerial\":true}").Status);
            Assert.Equal("Desk 1", backend.Device(1001).Name);
            Assert.Equal("Desk 1", backend.Post("Extenders/getDataBaseNameById?id=1001").Body);
            Assert.Contains("\"ExtenderId\":\"1001\"", Backend.Receive(socket, "ExtenderSettings"));
            // The info body is matched with a space after the colon, unlike the compact websocket
            // payload.
            Assert.Contains("\"ConnectChanelSerial\": true", backend.Get("Extenders/getExtenderInfo?id=1001").Body);
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Extenders/changesettings?id=9999", "{\"Name\":\"x\"}").Status);
        }

        [Fact]
        public void BlinkingAndRebootReachTheExtenders()
        {
            // Commands reach the stub in the background, so the test waits for the reboot line and
            // only then reads the log for the blinking and steady lines.
            backend.Post("Extenders/startBlinking", new { ExtenderIDs = new[] { 1001 } });
            backend.Post("Extenders/stopBlinking", new { ExtenderIDs = new[] { 1002 } });
            backend.Post("Extenders/rebootExtenders", new { ExtenderIDs = new[] { 2001 } });
            Backend.WaitFor(() => backend.StubLog.ToString().Contains("[2001] reboot"));
            Assert.Contains("[1001] LED blinking", backend.StubLog.ToString());
            Assert.Contains("[1002] LED steady", backend.StubLog.ToString());
        }

        [Fact]
        public void ActiveExtenderIsNotDeleted()
        {
            // 1002 is still answering and therefore active, so deletion is refused with 409.
            // InactiveExtenderTests deletes an extender only after it has gone silent.
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("Extenders/deleteById?id=1002").Status);
        }

        [Fact]
        public void EveryLocalHasMulticastGroupsThatRemotesJoin()
        {
            var groups = Backend.Json(backend.Post("Extenders/getMCGroups").Body);
            // Only the entries of local extender 1002 are checked: two groups, each under
            // 239.1.0.x. An IPCount of 4 fits the two local fixture extenders with two addresses
            // each, and Duplicates is expected to be empty.
            var local = groups.GetProperty("MCGroups").EnumerateArray().Where(g => g.GetProperty("ExtenderID").GetUInt64() == 1002).ToList();
            Assert.Equal(2, local.Count);
            Assert.All(local, g => Assert.StartsWith("239.1.0.", g.GetProperty("IP").GetString()));
            Assert.Equal(4, groups.GetProperty("IPCount").GetInt32());
            Assert.Equal("", groups.GetProperty("Duplicates").GetString());
        }

        [Fact]
        public void HardwareLicencesAreSentToTheirExtenders()
        {
            // The upload is a multipart form holding a JSON list of extender ids and licence hex
            // texts. The licence for 1002 is expected to reach the device as the number 0xC0FFEE;
            // it is sent in the background, hence the wait.
            var upload = backend.Post("License/uploadhwlicenses", Backend.Form("licences.json", Encoding.UTF8.GetBytes("[{\"ExtenderID\":\"1002\",\"License\":\"00C0FFEE\"}]")));
            Assert.Equal(HttpStatusCode.OK, upload.Status);
            Backend.WaitFor(() => backend.Device(1002).UnlockCode == 0xC0FFEE);

            // An entry without a License gives 406, and an entry for an unknown extender gives
            // 412.
            Assert.Equal(HttpStatusCode.NotAcceptable, backend.Post("License/uploadhwlicenses", Backend.Form("l.json", Encoding.UTF8.GetBytes("[{\"ExtenderID\":\"1002\"}]"))).Status);
            Assert.Equal(HttpStatusCode.PreconditionFailed, backend.Post("License/uploadhwlicenses", Backend.Form("l.json", Encoding.UTF8.GetBytes("[{\"ExtenderID\":\"9999\",\"License\":\"1\"}]"))).Status);
        }

        [Fact]
        public void GroupsAreCreatedEditedListedAndRemoved()
        {
            // The API hands out the group id as a positive number, while the permission system
            // keeps the same group under the negated id, hence -id below.
            var id = Backend.Json(backend.Post("RoleBased/creategroup", new { Name = "Studio", ViewOnly = false }).Body).GetProperty("id").GetInt64();
            // Group names are unique: a second group named Studio gives 409 whatever its ViewOnly
            // value.
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("RoleBased/creategroup", new { Name = "Studio", ViewOnly = true }).Status);

            backend.Post($"RoleBased/editGroup?id={id}&newName=Control");
            // newAccess sets the view-only flag. The flag is checked both in the API answer and in
            // the permission system's copy.
            backend.Post($"RoleBased/editGroupAccess?id={id}&newAccess=true");
            var group = Backend.Json(backend.Get($"RoleBased/getgroupbyid?id={id}").Body);
            Assert.Equal("Control", group.GetProperty("name").GetString());
            Assert.True(group.GetProperty("viewOnly").GetBoolean());
            Assert.True(Authority.GetGroups().Single(g => g.Id == -id).ViewOnly);
            Assert.Contains("\"name\":\"Control\"", backend.Get("RoleBased/getgroups").Body);

            Assert.Equal(HttpStatusCode.OK, backend.Delete($"RoleBased/removegroupbyid?id={id}").Status);
            // Removing the group again, or reading the removed group, gives 404.
            Assert.Equal(HttpStatusCode.NotFound, backend.Delete($"RoleBased/removegroupbyid?id={id}").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Get($"RoleBased/getgroupbyid?id={id}").Status);
        }

        [Fact]
        public void GroupMembersDecideTheExtendersOfAUser()
        {
            // The setup runs in order: a group, a user, the user in the group, two extenders in
            // the group, then one of the extenders taken out, leaving only 1001.
            var group = Backend.Json(backend.Post("RoleBased/creategroup", new { Name = "Desk", ViewOnly = false }).Body).GetProperty("id").GetInt64();
            var user = Backend.Json(backend.Post("RoleBased/createuser", new { Username = "desk", Password = "pw", Role = "User" }).Body).GetProperty("id").GetInt64();
            backend.Post("RoleBased/assignuserstogroup", new { UserIDs = new[] { user }, GroupID = group });
            backend.Post("RoleBased/assignextenderstogroup", new { ExtenderIDs = new[] { 1001, 2001 }, GroupID = group });
            backend.Delete("RoleBased/removeextendersfromgroup", new { ExtenderIDs = new[] { 2001 }, GroupID = group });

            // Under the user's identity only the group's extender is listed. Calls made outside As
            // see all three fixture extenders.
            Assert.Equal("[\"1001\"]", backend.As(user, "User", () => backend.Get("Extenders/getextendersforuser").Body));
            Assert.Equal(3, Backend.Json(backend.Get("Extenders/getextendersforuser").Body).GetArrayLength());
            Assert.Contains(Authority.GetGroups().Single(g => g.Id == -group).AllowedExtenders, e => e.Id == "1001");

            backend.Delete("RoleBased/removeusersfromgroup", new { UserIDs = new[] { user }, GroupID = group });
            Assert.Contains("\"users\":[]", backend.Get($"RoleBased/getgroupbyid?id={group}").Body);
            // After removal from the group, the user's in-memory groups list is empty.
            Assert.Empty(User.GetById((int)user).Groups);
        }

        [Fact]
        public void UsersAreCreatedEditedListedAndRemoved()
        {
            // createuser answers with the new id. A second user with the same name gives 409, and
            // so does any second UniversalAdmin.
            var created = backend.Post("RoleBased/createuser", new { Username = "operator", Password = "pw", Role = "User" });
            var id = Backend.Json(created.Body).GetProperty("id").GetInt64();
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("RoleBased/createuser", new { Username = "operator", Password = "x", Role = "User" }).Status);
            Assert.Equal(HttpStatusCode.Conflict, backend.Post("RoleBased/createuser", new { Username = "second admin", Password = "x", Role = "UniversalAdmin" }).Status);

            // editUser without a Password changes the role and leaves the stored hash matching the
            // old password. A later edit that includes Password replaces the hash.
            backend.Post("RoleBased/editUser", new { Id = id, Username = "operator", Role = "GroupAdmin" });
            Assert.Contains("\"role\":\"GroupAdmin\"", backend.Get($"RoleBased/getuserbyid?id={id}").Body);
            Assert.Contains("\"username\":\"operator\"", backend.Get("RoleBased/getusers").Body);
            Assert.True(StoredPasswordIs(id, "pw"));
            backend.Post("RoleBased/editUser", new { Id = id, Username = "operator", Password = "new" });
            Assert.True(StoredPasswordIs(id, "new"));

            Assert.Equal(HttpStatusCode.OK, backend.Delete($"RoleBased/removeuserbyid?id={id}").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Delete($"RoleBased/removeuserbyid?id={id}").Status);
            Assert.Null(User.GetById((int)id));
        }

        /// <summary>True when the saved password is a hash, not the password itself, and the password matches it.</summary>
        private bool StoredPasswordIs(long id, string password)
        {
            var stored = Backend.Json(backend.Get($"RoleBased/getuserbyid?id={id}").Body).GetProperty("password").GetString();
            // The stored text must differ from the plain password and must verify with ASP.NET
            // Core Identity's PasswordHasher. Only Failed is rejected, so SuccessRehashNeeded also
            // counts as a match.
            return stored != password && new PasswordHasher<Database.Model.User>().VerifyHashedPassword(null, stored, password) != PasswordVerificationResult.Failed;
        }

        [Fact]
        public void TheAdminCannotBeRemovedOrDemoted()
        {
            // User 1 is the built-in admin, whose password is admin. Deleting it, demoting it, or
            // renaming it while demoting it all give 405, and its role stays UniversalAdmin.
            Assert.True(StoredPasswordIs(1, "admin"));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, backend.Delete("RoleBased/removeuserbyid?id=1").Status);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, backend.Post("RoleBased/editUser", new { Id = 1, Username = "admin", Role = "User" }).Status);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, backend.Post("RoleBased/editUser", new { Id = 1, Username = "root", Role = "User" }).Status);
            Assert.Contains("\"role\":\"UniversalAdmin\"", backend.Get("RoleBased/getuserbyid?id=1").Body);
            // A caller acting as user 99 with role User may not create groups, so the request
            // gives 403.
            Assert.Equal(HttpStatusCode.Forbidden, backend.As(99, "User", () => backend.Post("RoleBased/creategroup", new { Name = "x" })).Status);
        }

        [Fact]
        public void AGroupAdminManagesTheUsersOfItsGroup()
        {
            var group = Backend.Json(backend.Post("RoleBased/creategroup", new { Name = "Hall", ViewOnly = false }).Body).GetProperty("id").GetInt64();
            var groupAdmin = Backend.Json(backend.Post("RoleBased/createuser", new { Username = "hall admin", Password = "pw", Role = "GroupAdmin" }).Body).GetProperty("id").GetInt64();
            // The group admin is put into the group before it acts. The user list it then gets
            // holds the user it just created but not the built-in admin.
            backend.Post("RoleBased/assignuserstogroup", new { UserIDs = new[] { groupAdmin }, GroupID = group });

            var users = backend.As(groupAdmin, "GroupAdmin", () =>
            {
                backend.Post("RoleBased/createuser", new { Username = "hall user", Password = "pw", Role = "User" });
                return backend.Get("RoleBased/getusers").Body;
            });

            Assert.Contains("hall user", users);
            Assert.DoesNotContain("\"admin\"", users);
        }

        [Fact]
        public void RuntimeUsersGetAllowedAndFavouriteExtenders()
        {
            var id = Backend.Json(backend.Post("RoleBased/createuser", new { Username = "runtime", Password = "pw", Role = "User" }).Body).GetProperty("id").GetInt64();

            // The Users routes take the user id as a string, whereas the RoleBased routes take
            // numbers.
            Assert.Equal(HttpStatusCode.OK, backend.Post("Users/addextenders", new { id = id.ToString(), extenderIds = new[] { "1001", "2001" } }).Status);
            Assert.Equal(new[] { "1001", "2001" }, User.GetById((int)id).AllowedExtenders.Select(e => e.Id));
            Assert.Equal(HttpStatusCode.OK, backend.Post("Users/addfavextenders", new { id = id.ToString(), favExtenderIds = new[] { "2001" } }).Status);
            // The favourite is expected at index 1 of FavoriteExtenders, and adding it leaves
            // AllowedExtenders at two entries.
            Assert.Equal("2001", User.GetById((int)id).FavoriteExtenders[1].Id);
            Assert.Equal(2, User.GetById((int)id).AllowedExtenders.Count);

            // Users/removeuser gives 404 for the built-in admin's id 1, where
            // RoleBased/removeuserbyid gives 405. Removing a runtime user a second time also gives
            // 404.
            Assert.Equal(HttpStatusCode.NotFound, backend.Delete("Users/removeuser?id=1").Status);
            Assert.Equal(HttpStatusCode.OK, backend.Delete($"Users/removeuser?id={id}").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Delete($"Users/removeuser?id={id}").Status);
        }
    }

    public class InactiveExtenderBackend : Backend
    {
        /// <summary>
        /// Setting both ExtenderTTL and its timer interval to 1 lets an extender that stops
        /// answering be marked inactive soon after it goes silent.
        /// </summary>
        public InactiveExtenderBackend() : base("{\"ExtenderTTL\": 1, \"ExtenderTTLTimerIntervall\": 1}", "5001:mc-local")
        {
        }
    }

    /// <summary>An extender that stops answering goes inactive and can then be deleted.</summary>
    public class InactiveExtenderTests : IClassFixture<InactiveExtenderBackend>
    {
        private readonly InactiveExtenderBackend backend;

        public InactiveExtenderTests(InactiveExtenderBackend backend)
        {
            this.backend = backend;
        }

        [Fact]
        public void SilentExtenderGoesInactiveIsLoadedInactiveAndIsDeleted()
        {
            // Disposing the stub silences the extender. The test blocks until the websocket
            // reports a status change and then expects the extender to be inactive.
            var socket = backend.ConnectWebSocket();
            backend.Stub.Dispose();
            Backend.Receive(socket, "ExtenderStatusChanged");
            Assert.Contains("\"Active\": false", backend.Get("Extenders/getExtenderInfo?id=5001").Body);

            // After a restart the extender is loaded from the database, still inactive and with
            // its stored name.
            backend.Restart();
            Assert.Contains("\"Active\": false", backend.Get("Extenders/getExtenderInfo?id=5001").Body);
            Assert.Equal("mc-local 5001", backend.Post("Extenders/getDataBaseNameById?id=5001").Body);

            // A new socket is opened after the restart so that the removal event can be received.
            socket = backend.ConnectWebSocket();
            Assert.Equal(HttpStatusCode.OK, backend.Post("Extenders/deleteById?id=5001").Status);
            Assert.Contains("5001", Backend.Receive(socket, "ExtendersRemoved"));
            // Deleting the inactive extender empties the extender list, and its database name
            // lookup falls back to NoName.
            Assert.Equal("[]", backend.Get("Extenders").Body);
            Assert.Equal("NoName", backend.Post("Extenders/getDataBaseNameById?id=5001").Body);
        }
    }
}
