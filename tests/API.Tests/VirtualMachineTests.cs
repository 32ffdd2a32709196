/*
 * Tests the virtual-machine list and gateway assignment against gateway 6001 and local 1001.
 * Before any test runs, the fixture writes two entries to virtual_machines.json in the backend
 * folder and posts reloadVmFile. FreeVms reads back the names on the free list. One test deletes
 * and rewrites the shared file and restarts the backend, and it ends with VM1 and VM2 present and
 * free again, so the other tests still find both.
 */
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace API.Tests
{
    public class VirtualMachineBackend : Backend
    {
        public VirtualMachineBackend() : base(null, "6001:gateway", "1001:easy-local")
        {
            // Each entry gives a machine's Name, Address, User and Password as a JSON array
            // element.
            File.WriteAllText(Path.Combine(Folder, "virtual_machines.json"),
                "[{\"Name\":\"VM1\",\"Address\":\"127.0.0.1\",\"User\":\"operator\",\"Password\":\"pw\"},{\"Name\":\"VM2\",\"Address\":\"127.0.0.2\",\"User\":\"operator\",\"Password\":\"pw\"}]");
            // The reload makes the list reflect the file just written.
            Post("GlobalSettings/reloadVmFile");
        }
    }

    /// <summary>Virtual machines.</summary>
    public class VirtualMachineTests : IClassFixture<VirtualMachineBackend>
    {
        private readonly VirtualMachineBackend backend;

        public VirtualMachineTests(VirtualMachineBackend backend)
        {
            this.backend = backend;
        }

        private string[] FreeVms() => Backend.Json(backend.Get("Switching/freevirtualmachines").Body).EnumerateArray()
            .Select(vm => vm.GetProperty("virtualMachineCredentials").GetProperty("name").GetString()).ToArray();

        [Fact]
        public void VmFileIsReadAtStartAndOnReload()
        {
            // Assert.Equal on arrays compares order, so VM1 must come before VM2.
            Assert.Equal(new[] { "VM1", "VM2" }, FreeVms());
            File.Delete(Path.Combine(backend.Folder, "virtual_machines.json"));
            // With the file gone, the restart must produce an empty free list.
            backend.Restart();
            Assert.Empty(FreeVms());
            // VM2 has only a Name, and the reload must still accept it and list it.
            File.WriteAllText(Path.Combine(backend.Folder, "virtual_machines.json"), "[{\"Name\":\"VM1\",\"Address\":\"127.0.0.1\",\"User\":\"u\",\"Password\":\"p\"},{\"Name\":\"VM2\"}]");
            Assert.Equal(HttpStatusCode.OK, backend.Post("GlobalSettings/reloadVmFile").Status);
            Assert.Equal(new[] { "VM1", "VM2" }, FreeVms());
        }

        [Fact]
        public void GatewayIsSentTheVmAndFreesIt()
        {
            // Connecting removes VM1 from the free list, and the full list marks it with a
            // non-null gateway whose deviceId is 6001.
            Assert.Equal(HttpStatusCode.OK, backend.Post("Switching/connectgwtovm?id=6001&vmName=VM1").Status);
            Backend.WaitFor(() => backend.Device(6001).VirtualMachine == "VM1");
            Assert.Equal(new[] { "VM2" }, FreeVms());
            var taken = Backend.Json(backend.Get("Switching/virtualmachines").Body).EnumerateArray().Single(vm => vm.GetProperty("gateway").ValueKind != System.Text.Json.JsonValueKind.Null);
            Assert.Equal("6001", taken.GetProperty("gateway").GetProperty("deviceId").GetString());

            // Disconnecting by VM name alone frees the machine again, and the device's
            // VirtualMachine returns to null.
            Assert.Equal(HttpStatusCode.OK, backend.Post("Switching/disconnectgwfromvm?vmName=VM1").Status);
            Backend.WaitFor(() => backend.Device(6001).VirtualMachine == null);
            Assert.Equal(new[] { "VM1", "VM2" }, FreeVms());
        }

        [Fact]
        public void UnknownGatewayOrVmIsNotFound()
        {
            // An unknown gateway id or an unknown VM name gives NotFound, for both connect and
            // disconnect.
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/connectgwtovm?id=9999&vmName=VM1").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/connectgwtovm?id=6001&vmName=VM9").Status);
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Switching/disconnectgwfromvm?vmName=VM9").Status);
        }
    }
}
