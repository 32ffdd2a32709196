/*
 * Tests firmware delivery to extenders 1001, 3001 and 4001. An image whose first four bytes hold
 * Version is posted as a form upload. The test then polls the devices' SavedVersion and
 * FirmwareVersion and the Update/status listing. sendupdate stores the image on the device until
 * activate is posted, while sendandactivate runs it on the mx-local device and only saves it on
 * 3001. Status requests the device's status first and waits until the update is no longer running
 * before it reads the entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace API.Tests
{
    public class UpdateBackend : Backend
    {
        public UpdateBackend() : base(null, "1001:easy-local", "3001:mc-local", "4001:mx-local")
        {
        }
    }

    /// <summary>Firmware update.</summary>
    public class UpdateTests : IClassFixture<UpdateBackend>
    {
        /// <summary>Firmware 2.1.3: its version in its first four bytes.</summary>
        private const uint Version = 2u << 24 | 1u << 12 | 3u << 1;
        private readonly UpdateBackend backend;

        public UpdateTests(UpdateBackend backend)
        {
            this.backend = backend;
        }

        /// <summary>
        /// Version is 2&lt;&lt;24 + 1&lt;&lt;12 + 3&lt;&lt;1 = 33554432 + 4096 + 6 = 33558534.
        /// BitConverter writes it in the machine's byte order, followed by 3000 filler bytes that
        /// count 0 to 255 and wrap through the (byte) cast.
        /// </summary>
        private static byte[] Firmware() => BitConverter.GetBytes(Version).Concat(Enumerable.Range(0, 3000).Select(i => (byte)i)).ToArray();

        private JsonElement Status(ulong id)
        {
            backend.Get($"GetRequest/status?id={id}");
            // IsUpdating is compared with the string "True", so the status endpoint returns it as
            // text.
            Backend.WaitFor(() => !Backend.Json(backend.Get($"Update/status?extenderIds={id}").Body)[0].GetProperty("IsUpdating").GetString().Equals("True"));
            return Backend.Json(backend.Get($"Update/status?extenderIds={id}").Body)[0];
        }

        [Fact]
        public void SentFirmwareIsStoredAndSavedThenActivated()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("Update/sendupdate?id=1001", Backend.Form("fw.bin", Firmware())).Status);
            Assert.Equal(Firmware(), File.ReadAllBytes(Path.Combine(backend.Folder, "firmware", "fw.bin")));
            Backend.WaitFor(() => backend.Device(1001).SavedVersion == Version);
            // Saving leaves the running version at 1u << 24 (16777216) until activation.
            Assert.Equal(1u << 24, backend.Device(1001).FirmwareVersion);
            Backend.WaitFor(() => Status(1001).GetProperty("SavedFirmwareVersion").GetString() == "2.1.3");
            Assert.Equal("Saved", Status(1001).GetProperty("UpdateStatus").GetString());

            Assert.Equal(HttpStatusCode.OK, backend.Post("Update/activate?id=1001").Status);
            Backend.WaitFor(() => backend.Device(1001).FirmwareVersion == Version);
            Backend.WaitFor(() => Status(1001).GetProperty("FirmwareVersionFormatted").GetString() == "2.1.3");
            // After activation the saved slot reads "0".
            Assert.Equal("0", Status(1001).GetProperty("SavedFirmwareVersion").GetString());
        }

        [Fact]
        public void SendAndActivateRunsTheFirmwareOnMxAndSavesItOnFiber()
        {
            Assert.Equal(HttpStatusCode.OK, backend.Post("Update/sendandactivate?id=4001,3001", Backend.Form("fw2.bin", Firmware())).Status);
            Backend.WaitFor(() => backend.Device(4001).FirmwareVersion == Version);
            Backend.WaitFor(() => backend.Device(3001).SavedVersion == Version);
            Assert.Equal(1u << 24, backend.Device(3001).FirmwareVersion);
        }

        [Fact]
        public void UpdateWithoutFileIsNotFound()
        {
            // A form with no file name and no content gives NotFound.
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("Update/sendupdate?id=1001", Backend.Form(null, null)).Status);
        }
    }
}
