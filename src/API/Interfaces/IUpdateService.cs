/*
 * Contract behind UpdateController, which sets WebHostEnvironment in its constructor. Status
 * returns the concrete ActionResult type, while the other methods return IActionResult.
 */
using API.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IUpdateService
    {
        IWebHostEnvironment WebHostEnvironment { get; set; }
        ActionResult Status(string[] extenderIds);
        IActionResult SendAndActivateUpdate(FileUploadApi files, string id, string username);
        IActionResult SendUpdate(FileUploadApi files, string id, string username);
        IActionResult ActivateUpdate(string id, string username);
    }
}
