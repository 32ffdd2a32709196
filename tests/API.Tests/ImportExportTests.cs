/*
 * Exports the backend's SQLite database as Settings.swm and imports it back over a multipart form.
 * The tests check that an imported file replaces the running state, and that a file which is not a
 * database is refused and leaves the old data in place. All tests share one backend with four
 * extenders, so the multihead group a test creates is removed before that test ends.
 */
using Database;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace API.Tests
{
    public class ImportExportBackend : Backend
    {
        public ImportExportBackend() : base(null, "1001:easy-local", "2001:easy-remote", "2002:easy-remote", "3001:sc-local")
        {
        }
    }

    /// <summary>Database import and export.</summary>
    public class ImportExportTests : IClassFixture<ImportExportBackend>
    {
        private readonly ImportExportBackend backend;

        public ImportExportTests(ImportExportBackend backend)
        {
            this.backend = backend;
        }

        private byte[] Export()
        {
            // backend.Client is called directly because the file name has to be read from the
            // Content-Disposition header.
            var response = backend.Client.GetAsync("ImportExport/exportdatabase").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Settings.swm", response.Content.Headers.ContentDisposition.FileName);
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        private string Groups() => backend.Get("Extenders/getmultiheadgroups").Body;

        [Fact]
        public void ExportedDatabaseIsImportedAndItsConfigurationsReloaded()
        {
            backend.Post("Extenders/addmultiheadgroup", new { id = "", name = "Pair", type = "Remote", extenders = new[] { "2001", "2002" } });
            byte[] exported = Export();
            // The first 15 bytes of a SQLite database file read "SQLite format 3".
            Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(exported, 0, 15));
            // The group is removed after the export, so only a successful import can bring it
            // back.
            backend.Post($"Extenders/removemultiheadgroup?id={Backend.Json(Groups())[0].GetProperty("id").GetString()}");
            var socket = backend.ConnectWebSocket();

            Assert.Equal(HttpStatusCode.OK, backend.Post("ImportExport/importdatabase", Backend.Form("Settings.swm", exported)).Status);
            Assert.Contains("\"name\":\"Pair\"", Groups());
            Backend.Receive(socket, "DatabaseImported");
            // The import is expected to leave at least one file in the BackupBeforeUpdate folder
            // under the backend's folder.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(backend.Folder, "BackupBeforeUpdate")));
            using var db = new SwitchingManagerContext();
            Assert.Single(db.MultiheadGroups);
            backend.Post($"Extenders/removemultiheadgroup?id={Backend.Json(Groups())[0].GetProperty("id").GetString()}");
        }

        [Fact]
        public void InvalidFileIsRefusedAndTheOldDatabaseStays()
        {
            backend.Post("RoleBased/creategroup", new { Name = "Kept", ViewOnly = false });
            backend.Post("Switching/mgs?name=Wall", new[] { new { ExtenderId = "3001", hasUSB = true, width = 1920, height = 1080, xOffset = 0, yOffset = 0 } });

            Assert.Equal(HttpStatusCode.BadRequest, backend.Post("ImportExport/importdatabase", Backend.Form("Settings.swm", Encoding.ASCII.GetBytes("this is not a database, only some text to import"))).Status);
            Assert.Contains("\"name\":\"Kept\"", backend.Get("RoleBased/getgroups").Body);
            Assert.Contains("\"Name\":\"Wall\"", backend.Get("Switching/getmgsconfig").Body);
            Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(Export(), 0, 15));
        }

        [Fact]
        public void ImportWithoutFileIsNotFound()
        {
            // A form with no file part gives 404, not 400.
            Assert.Equal(HttpStatusCode.NotFound, backend.Post("ImportExport/importdatabase", Backend.Form(null, null)).Status);
        }
    }
}
