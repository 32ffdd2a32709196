/*
 * Contract for licenses: listing unlocked licenses, unlocking by key, uploading hardware license
 * files and requesting hardware licenses.
 */
using API.Helpers;
using API.Models;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface ILicenseService
    {
        IActionResult GetLicensesUnlock();
        IActionResult UnlockLicensesKey(LicensesKey licenseKeysAPI);
        IActionResult UploadHardwareLicenses(FileUploadApi files);
        IActionResult HWLicensesRequest(LicensesHwRequestObj licensesHwRequestObj);
    }
}
