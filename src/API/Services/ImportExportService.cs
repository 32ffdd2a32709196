/*
 * Replaces and exports the SQLite settings database switching_manager.db in the settings
 * directory. An import moves the current file into BackupBeforeUpdate under a timestamped name,
 * then copies the upload through a temp folder over the live path. It then reloads MGS
 * configurations and multihead groups from the new file. If that reload raises a SqliteException,
 * the backup is put back and reloaded. Export streams the live file as a download.
 */
using API.Interfaces;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Reflection;
using API.Helpers;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Features;

namespace API.Services
{
    public class ImportExportService : DbContext, IImportExportService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IActionResult ImportDatabase(FileUploadApi newDatabaseFile, string username)
        {
            if (newDatabaseFile.files == null) { return new NotFoundObjectResult("File not found."); }

            // An empty name gives the settings directory itself; every path below is built from
            // it.
            var absPath = GlobalSettings.GetSettingsFilePath(string.Empty);

            //erstellen wenn noch nicht da
            try
            {
                Directory.CreateDirectory(absPath);
            }
            catch
            {
                _logger.Error("error while update");
                return new StatusCodeResult(500);
            }

            //erstellen wenn noch nicht da
            DirectoryInfo backupDir = Directory.CreateDirectory(Path.Combine(absPath, "BackupBeforeUpdate")); // Path name string
            DirectoryInfo tempDir = Directory.CreateDirectory(Path.Combine(absPath, "temp")); // Path name string
            // Backups carry the import time, e.g. switching_manager_dd.MM.yyyy_HH_mm_ss.db, so
            // repeated imports keep separate backups. Two imports within the same second share a
            // name, and the move below overwrites the older one.
            var tempName = AddTimeStamp("switching_manager.db");
            var fileName = Path.Combine(absPath, "switching_manager.db");
            var destFile = Path.Combine(backupDir.FullName, tempName);

            // In-memory configurations are cleared before the file changes and rebuilt from the
            // new file further down.
            MultiheadGroup.ClearAllConfigurations();
            MGSConfiguration.ClearAllConfigurations();

            // The live file must exist here. This step is outside any try, so a missing file ends
            // the call with an exception rather than a handled result.
            File.Move(fileName, destFile, true);

            // Only the file name of the upload is used, placed inside temp, so the temp copy can
            // be removed as a whole once loading finishes.
            var dbLoc = Path.Combine(tempDir.FullName, Path.GetFileName(newDatabaseFile.files.FileName));

            using (FileStream fs = File.Create(dbLoc))
            {
                newDatabaseFile.files.CopyTo(fs);
                fs.Flush();
                fs.Close();

                File.Copy(dbLoc, fileName, true);
            }

            try
            {
                MGSConfiguration.LoadAllFromDatabase();
                MultiheadGroup.LoadAllFromDatabase();
                Directory.Delete(tempDir.ToString(), true);
                _logger.Debug($"User: {username}, imported Database");
                _logger.Info("Database Imported Successfully");
            }
            catch (SqliteException e)
            {
                _logger.Error("Database file is not valid");
                // Code 26 only adds a second log line; every SqliteException takes the same
                // rollback path.
                if (e.SqliteErrorCode == 26) { _logger.Error("Invalid Database -- The old Database is Rolledback"); }
                // Rollback: the rejected file is replaced by the backup and in-memory state is
                // rebuilt from it. The backup is then deleted, so after a failed import only the
                // restored live file remains.
                File.Delete(fileName);
                File.Copy(destFile, fileName, true);
                MGSConfiguration.LoadAllFromDatabase();
                MultiheadGroup.LoadAllFromDatabase();
                File.Delete(destFile);
                Directory.Delete(tempDir.ToString(), true);

                return new BadRequestObjectResult("Invalid database file!");
            }

            // On success the backup stays in BackupBeforeUpdate.
            return new OkResult();
        }

        public IActionResult ExportDatabase(string username)
        {
            var absPath = GlobalSettings.GetSettingsFilePath(string.Empty);
            var fileName = Path.Combine(absPath, "switching_manager.db");
            _logger.Debug($"User: {username}, exported Database");
            _logger.Info("Database Exported successfully!");

            // The stream is not disposed here; FileStreamResult passes it to the framework, which
            // closes it after writing the response.
            var tempStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            return new FileStreamResult(tempStream, "application/octet-stream")
            {
                FileDownloadName = "Settings.swm"
            };
        }

        public string AddTimeStamp(string name)
        {
            // Inserts the local time before the extension, e.g. "a.db" becomes
            // "a_dd.MM.yyyy_HH_mm_ss.db" with the fields filled in; a name without an extension
            // just gets the suffix.
            string newFilename = Path.GetFileNameWithoutExtension(name) + DateTime.Now.ToString("_dd.MM.yyyy_HH_mm_ss");
            return newFilename + Path.GetExtension(name);
        }
    }
}
