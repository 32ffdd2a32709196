/*
 * Exposes firmware status and update operations for KVM extenders, picking extenders from the
 * protocol's associated extender list by the decimal text of their extender ID. Status builds one
 * report per active matching extender, decoding its saved firmware word into dotted text, and
 * returns the list serialized as JSON. The three public update entry points all call Update with a
 * different UpdateRequest value. Update either triggers activation with no file, or first writes
 * the uploaded firmware into a "firmware" folder under the settings path and then hands that path
 * to each extender. Each extender kind gets its own update call.
 */
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.MX;
using KVM.Protocol.Update;
using KVM.Protocol;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using API.Models.Update;
using System.Reflection;
using API.Helpers;
using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services
{
    public class UpdateService : IUpdateService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Hosting environment property; nothing in this class reads it.
        /// </summary>
        public IWebHostEnvironment WebHostEnvironment { get; set; }
      

        /// <summary>
        /// Ids that do not match an active associated extender are dropped without error, so the
        /// report can be shorter than extenderIds, and it is empty when nothing matches.
        /// </summary>
        public ActionResult Status(string[] extenderIds)
        {
            try
            {
                List<BaseKvmExtender> extenders = new List<BaseKvmExtender>();
                List<UpdateExtenderStatus> statusReports = new List<UpdateExtenderStatus>();


                //Get Exetender
                foreach (string entry in extenderIds)
                {
                    BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(entry) && x.Active == true);
                    if (extender != null)
                    {
                        extenders.Add(extender);
                    }
                }

                //Update Status
                foreach (BaseKvmExtender entry in extenders)
                {
                    UpdateExtenderStatus extenderStatus = new UpdateExtenderStatus();

                    extenderStatus.ExtenderId = entry.ExtenderID.Value.ToString();
                    // Stored as the text "True" or "False", true whenever the extender currently
                    // holds an update info message.
                    extenderStatus.IsUpdating = (entry.UpdateInfoMessage != null).ToString();
                    extenderStatus.UpdateInfoMessage = entry.UpdateInfoMessage;
                    extenderStatus.UpdateStatus = entry.UpdateStatus.ToString();
                    extenderStatus.FirmwareVersionFormatted = entry.FirmwareVersionFormatted;

                    // A saved version of zero is reported as "0" rather than decoded.
                    if(entry.SavedVersion != 0)
                    {
                        // Top 8 bits are the first number, bits 12 to 23 the second, bits 1 to 11
                        // the third, and bit 0 marks a test build. Example: 0x01002005 gives 1,
                        // (0x01002005 >> 12) & 0xFFF = 2, (0x01002005 >> 1) & 0x7FF = 2 and bit 0
                        // set, so "1.2.2 Test". With bit 0 clear, TrimEnd removes the trailing
                        // space.
                        extenderStatus.SavedFirmwareVersion = $"{entry.SavedVersion >> 24}.{(entry.SavedVersion >> 12) & 0xFFF}.{(entry.SavedVersion >> 1) & 0x7FF} {((entry.SavedVersion & 0x1) == 1 ? "Test" : "")}".TrimEnd();
                    }
                    else
                    {
                        extenderStatus.SavedFirmwareVersion = "0";
                    }

                    statusReports.Add(extenderStatus);
                }

                // The list is turned into a JSON string here, so the OK result carries that string
                // as its value.
                var jsonStrEx = JsonConvert.SerializeObject(statusReports);

                return new OkObjectResult(jsonStrEx);
            }
            catch (Exception)
            {
                // Any failure while collecting status becomes a bare 500. The exception itself is
                // not logged.
                _logger.Error("updatestatus went wrong");
                return new StatusCodeResult(500);
            }
        }

        public IActionResult SendAndActivateUpdate(FileUploadApi files, string id, string username)
        {
            IActionResult output = Update(files, id, UpdateRequest.SendAndActivate, username);
            return output;
        }

        public IActionResult SendUpdate(FileUploadApi files, string id, string username)
        {
            IActionResult output = Update(files, id, UpdateRequest.SendUpdate, username);
            return output;
        }

        public IActionResult ActivateUpdate(string id, string username)
        {
            IActionResult output = Update(null, id, UpdateRequest.ActivateUpdate, username);
            return output;
        }


        /// <summary>
        /// idOrIds is a comma-separated list of extender IDs. files is only read on the send paths,
        /// so ActivateUpdate can pass null.
        /// </summary>
        private IActionResult Update(FileUploadApi files, string idOrIds, UpdateRequest update, string username)
        {
            List<BaseKvmExtender> extenders = GetRelevantExtenders(idOrIds);
            // Collects " <Id>" for each handled extender, only for the debug log line.
            string extenderIds = "";

            // Activation builds the update object without a file path; the firmware is expected to
            // be on the device from an earlier send.
            if (update == UpdateRequest.ActivateUpdate)
            {
                try
                {
                    foreach (BaseKvmExtender entry in extenders)
                    {
                        // MX extenders take a typed KvmUpdate through SendAndExecuteUpdate. All
                        // other extenders get StartUpdate with the request value cast to int.
                        if (entry as BaseMXKvmExtender != null)
                        {
                            KvmUpdate mxupdate = (KvmUpdate)((BaseMXKvmExtender)entry).CreateKvmUpdate();
                            ((BaseMXKvmExtender)entry).SendAndExecuteUpdate(mxupdate, false);
                        }
                        else
                        {
                            BaseKvmUpdate kvmUpdate = entry.CreateKvmUpdate();
                            entry.StartUpdate(kvmUpdate, (int)update);
                        }
                        extenderIds += " " + entry.Id;
                        
                    }
                    _logger.Debug("User: " + username + ", chose Update Selected for the following Extenders: " + extenderIds);
                    return new OkResult();
                }
                catch (Exception)
                {
                    _logger.Error("error while update");
                    return new StatusCodeResult(500);
                }
            }
            else
            {
                // A missing upload gives 404. A zero-length upload skips the block below and ends
                // in the 400 at the end.
                if (files.files is null)
                {
                    return new NotFoundObjectResult("File not found.");
                }
                else if (files.files.Length > 0)
                {
                    try
                    {
                        // The firmware folder is created on first use; the uploaded name is cut to
                        // its file part, and File.Create overwrites any earlier file with that
                        // name.
                        string path = Path.Combine(GlobalSettings.GetSettingsFilePath(), "firmware");
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        using (FileStream fileStream = System.IO.File.Create(Path.Combine(path, Path.GetFileName(files.files.FileName))))
                        {
                            files.files.CopyTo(fileStream);
                            // The copy is flushed and closed before any extender is given the
                            // path, so the file is complete on disk when the updates read it.
                            fileStream.Flush();
                            fileStream.Close();

                            // If no extender matched, the file is still saved and the call returns
                            // OK.
                            foreach (BaseKvmExtender entry in extenders)
                            {
                                if (entry as BaseMXKvmExtender != null)
                                {
                                    KvmUpdate mxupdate = (KvmUpdate)((BaseMXKvmExtender)entry).CreateKvmUpdate(Path.Combine(path, Path.GetFileName(files.files.FileName)));
                                    ((BaseMXKvmExtender)entry).SendAndExecuteUpdate(mxupdate, false);
                                }
                                else if (entry.IsMCFiber || entry.IsSCFiber || entry.IsUvx)
                                {
                                    // MC fiber, SC fiber and UVX extenders use StartLocalUpdate
                                    // with false, and the request kind is not passed on this
                                    // branch.
                                    BaseKvmUpdate bpKvmUpdate = entry.CreateKvmUpdate(fileStream.Name);
                                    entry.StartLocalUpdate(bpKvmUpdate, false);
                                }
                                else
                                {
                                    // Only this branch forwards the request kind, so here
                                    // StartUpdate tells SendUpdate apart from SendAndActivate.
                                    BaseKvmUpdate kvmUpdate = entry.CreateKvmUpdate(fileStream.Name);
                                    entry.StartUpdate(kvmUpdate, (int)update);
                                }
                                extenderIds += " " + entry.Id;
                            }
                            if (update == UpdateRequest.SendAndActivate)
                            {
                                _logger.Debug("User: " + username + ", chose Send and Update for the following Extenders: " + extenderIds);
                            }
                            else
                            {
                                _logger.Debug("User: " + username + ", chose Send to Device (Update) for the following Extenders: " + extenderIds);
                            }
                            return new OkResult();
                        }
                    }
                    catch (Exception)
                    {
                        _logger.Error("error while update");
                        return new StatusCodeResult(500);
                    }

                }
                // Reached only when the uploaded file has length zero.
                _logger.Error("maybe file not found or false");
                return new BadRequestResult();
            }
        }

        private List<BaseKvmExtender> GetRelevantExtenders(string id)
        {
            // Spaces are removed before splitting, so "12, 15" becomes "12" and "15". Ids that
            // match no active associated extender are skipped, and duplicate ids add the same
            // extender twice.
            string[] ids = id.Replace(" ", "").Split(',');
            List<BaseKvmExtender> requestedExtenders = new List<BaseKvmExtender>();

            //Get Extender(s)
            foreach (string entry in ids)
            {
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(entry) && x.Active == true);
                if(extender != null)
                {
                    requestedExtenders.Add(extender);
                }
            }
            return requestedExtenders;
        }



    }
}
