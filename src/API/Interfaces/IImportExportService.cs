/*
 * Contract for replacing the database with an uploaded file and for exporting it. Both operations
 * take the acting username.
 */
using API.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IImportExportService
    {
        IActionResult ImportDatabase(FileUploadApi newDatabaseFile, string username);
        IActionResult ExportDatabase(string username);
    }
}
