/*
 * Handles software license keys and per-extender hardware unlock codes. License status is read
 * from the static Licensing state, together with the licensed interface's MAC address, and new
 * keys are passed to Licensing.InitLicensing. Hardware licenses arrive as an uploaded JSON list
 * and are written as unlock codes onto associated extenders of the matching family. A hardware
 * license request is saved as JSON in the settings directory. Errors are answered with status
 * codes only; nothing is logged.
 */
using API.Interfaces;
using API.Models;
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.FlexLine;
using KVM.Protocol.Classes.Extender.MC_Scalable.MC;
using KVM.Protocol.Classes.Extender.MC_Scalable.Scalable;
using KVM.Protocol.PermissionSystem;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace API.Services
{
    public class LicenseService : ILicenseService
    {
        public IActionResult GetLicensesUnlock()
        {
            try
            {
                var macAddress = Licensing.GetMacFromInterface();

                // Splits the first twelve characters into six pairs joined by hyphens, e.g.
                // AABBCCDDEEFF becomes AA-BB-CC-DD-EE-FF; a string shorter than twelve characters
                // has no match and is returned unchanged.
                var regex = @"(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})";
                var replace = "$1-$2-$3-$4-$5-$6";

                var res = Regex.Replace(macAddress, regex, replace);

                // Combines the formatted MAC address with each feature flag and the endpoint and
                // admin limits.
                LicenseUnlockAPI pcMacAddress = new LicenseUnlockAPI
                {
                    pcMacAddress = res,
                    switchingManagerLicense = Licensing.SwitchingManagerEnabled,
                    apiLicense = Licensing.APITokenEnabled,
                    redundancyLicense = Licensing.RedundantSWMEnabled,
                    notifyOverSystemLicense = Licensing.NotifyOverSystemEnabled,
                    healthStateLicense = Licensing.HealthStatusEnabled,
                    allowedEndpointsLicense = Licensing.AllowedEndpoints,
                    allowedAdminsLicense = Licensing.AllowedAdmins

                };

                return new OkObjectResult(pcMacAddress);
            }
            catch (Exception)
            {
                return new StatusCodeResult(500);
            }

        }

        public IActionResult UnlockLicensesKey(LicensesKey licenseKeysAPI)
        {
            try
            {
                // Arguments are positional, so this order must match InitLicensing's parameters.
                // On success the request is echoed back, which does not show whether each key was
                // accepted.
                Licensing.InitLicensing(licenseKeysAPI.RedundancyKey, licenseKeysAPI.NotifyOverSystemKey, licenseKeysAPI.HealthStateKey, licenseKeysAPI.AllowedEPKey, licenseKeysAPI.APIKey, licenseKeysAPI.AllowedAdminsKey
                    , licenseKeysAPI.SwitchingManagerKey);

                return new OkObjectResult(licenseKeysAPI);
            }
            catch (Exception)
            {
                return new StatusCodeResult(500);
            }
        }

        public IActionResult UploadHardwareLicenses(Helpers.FileUploadApi files)
        {
            try
            {
                // The folder path is built by string concatenation with a backslash rather than
                // with Path.Combine.
                var absPath = GlobalSettings.GetSettingsFilePath(string.Empty) + "hardwareLicenses\\";

                if (!System.IO.Directory.Exists(absPath))
                {
                    System.IO.Directory.CreateDirectory(absPath);
                }

                // Only the upload's file name is kept, so folder parts sent by the client are
                // dropped, and a file of the same name is overwritten.
                var uploadPath = absPath + System.IO.Path.GetFileName(files.files.FileName);

                //load the file
                using (System.IO.FileStream fs = System.IO.File.Create(uploadPath))
                {
                    files.files.CopyTo(fs);
                    fs.Flush();
                    fs.Close();
                }

                if (System.IO.File.Exists(uploadPath) == false)
                {
                    return new StatusCodeResult(404);
                }

                // The file must hold a JSON array of LicensesHWUnlock. An empty file makes
                // ReadFile return an empty string and deserialization yield null, so ToList throws
                // and the call ends in 500. The upload is deleted only after parsing succeeded.
                var hwLicenses = JsonConvert.DeserializeObject<List<LicensesHWUnlock>>(ReadFile(uploadPath)).ToList();

                System.IO.File.Delete(uploadPath);

                // All entries are checked before any unlock code is applied, so one missing
                // ExtenderID or License rejects the whole file with 406.
                if (hwLicenses.Any(lic => lic.ExtenderID == null || lic.License == null))
                {
                    return new StatusCodeResult(406);
                }

                foreach (var license in hwLicenses)
                {
                    // Compares the string form of ExtenderID itself, not of ExtenderID.Value as
                    // the request services do.
                    var ext = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.ToString() == license.ExtenderID);
                    if (ext != null)
                    {
                        // The family flags decide which extender class receives the code. Each
                        // branch parses License as hexadecimal, e.g. "1A2B" gives 6699. Text that
                        // is not hex, or exceeds 32 bits, throws and ends in 500.
                        if (ext.IsFlexline)
                        {
                            var e = ext as BaseFlexKvmExtender;
                            e.UnlockCode = Convert.ToUInt32(license.License, 16);
                        }
                        else if (ext.IsMCFiber)
                        {
                            var e = ext as MCKvmExtender;
                            e.UnlockCode = Convert.ToUInt32(license.License, 16);
                        }
                        else if (ext.IsSCFiber)
                        {
                            var e = ext as SCKvmExtender;
                            e.UnlockCode = Convert.ToUInt32(license.License, 16);
                        }
                        else
                        {
                            // An extender of none of the flagged families that is also not an easy
                            // extender is skipped without error.
                            var e = ext as BaseEasyKvmExtender;
                            if (e != null)
                            {
                                e.UnlockCode = Convert.ToUInt32(license.License, 16);
                            }
                        }
                    }
                    else
                    {
                        // Stops at the first unknown extender with 412; codes already set for
                        // earlier entries stay set.
                        return new StatusCodeResult(412);
                    }
                }

                // Returns the parsed list, not the extenders' resulting state.
                return new OkObjectResult(hwLicenses);
            }
            catch (Exception)
            {
                return new StatusCodeResult(500);
            }
        }

        public IActionResult HWLicensesRequest(LicensesHwRequestObj licensesHwRequestObj)
        {
            try
            {
                string directory = GlobalSettings.GetSettingsFilePath();
                string fullPath = GlobalSettings.GetSettingsFilePath("hardwareLicenseRequest.json");

                // IncludeFields makes public fields of the request object appear in the JSON as
                // well as properties; WriteIndented spreads it over several lines.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    IncludeFields = true
                };

                string jsonString = System.Text.Json.JsonSerializer.Serialize(licensesHwRequestObj, options);

                // The directory is created first so the write has somewhere to go; an existing
                // request file is overwritten.
                System.IO.Directory.CreateDirectory(directory);
                System.IO.File.WriteAllText(fullPath, jsonString);

                return new OkResult();
            }
            catch (Exception)
            {
                return new StatusCodeResult(500);
            }
        }

        /// <summary>
        /// Returns an empty string for a null, empty or nonexistent path instead of throwing;
        /// otherwise returns the whole file as text.
        /// </summary>
        private string ReadFile(string file)
        {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
            {
                return string.Empty;
            }

            string content;
            using (var fileReader = new System.IO.StreamReader(file))
            {
                content = fileReader.ReadToEnd();
            }
            return content;
        }
    }
}
