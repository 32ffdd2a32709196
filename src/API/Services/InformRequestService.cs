/*
 * Passes inform requests collected by the extender manager on to API clients. Each call drains
 * InformRequestForwardList completely and turns every queued command into a record of device id,
 * command class name and its parameters as strings. It returns that list serialized to JSON text.
 * Because items are dequeued as they are read, each request reaches at most one caller, and a
 * later call sees only requests queued since.
 */
using API.Interfaces;
using KVM.Protocol;
using KVM.Protocol.ControlProtocolCommands.InformRequest;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace API.Services
{
    public class InformRequestService : IInformRequestService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IActionResult Get()
        {
            try
            {
                // The mode check comes before the loop, so while advanced mode is off nothing is
                // dequeued and queued requests stay where they are.
                if (GlobalSettings.Current.APIAdvancedMode == false)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                var returnItem = new List<InformRequest>();

                // TryDequeue removes each item as it is read; if an exception occurs partway, the
                // items already taken are not put back and the caller gets 500.
                while (KvmProtocol.ExtenderManager.InformRequestForwardList.TryDequeue(out var e))
                {
                    var item = new InformRequest();
                    item.Paramaters = new List<string>();
                    item.DeviceId = e.DeviceID;
                    // Name is the runtime class name of the command, not the SubCommand value.
                    item.Name = e.GetType().Name;

                    // The branch is chosen by SubCommand, and the command is then cast to the
                    // matching class. A command whose class does not match its SubCommand throws
                    // InvalidCastException and ends in 500. Sub-commands not listed here leave
                    // Paramaters empty.
                    switch (e.SubCommand)
                    {
                        // Parameter order is part of the output; here it is page number then
                        // filter text, with FilterText added without conversion.
                        case InformRequestBaseCommand.InformRequestGetDevListCommand:
                            item.Paramaters.Add(((InformRequestGetDeviceListCommand)e).PageNo.ToString());
                            item.Paramaters.Add(((InformRequestGetDeviceListCommand)e).FilterText);
                            break;
                        case InformRequestBaseCommand.InformRequestFavouriteSelectCommand:
                            item.Paramaters.Add(((InformRequestFavouriteSelectCommand)e).FavNo.ToString());
                            item.Paramaters.Add(((InformRequestFavouriteSelectCommand)e).MGSIndex.ToString());
                            break;
                        // Three entries in this order: page, device index, MGS index, e.g.
                        // ["1","4","0"].
                        case InformRequestBaseCommand.InformRequestDeviceSelectCommand:
                            item.Paramaters.Add(((InformRequestDeviceSelectCommand)e).PageNo.ToString());
                            item.Paramaters.Add(((InformRequestDeviceSelectCommand)e).DeviceIndex.ToString());
                            item.Paramaters.Add(((InformRequestDeviceSelectCommand)e).MGSIndex.ToString());
                            break;
                        case InformRequestBaseCommand.InformRequestSetFavouriteCommand:
                            item.Paramaters.Add(((InformRequestSetFavouriteCommand)e).FavNo.ToString());
                            item.Paramaters.Add(((InformRequestSetFavouriteCommand)e).PageNo.ToString());
                            item.Paramaters.Add(((InformRequestSetFavouriteCommand)e).DevIdx.ToString());
                            break;
                        // HdrType and HdrParam are converted with ToString, so enum-typed values
                        // appear by name and numbers as decimal text.
                        case InformRequestBaseCommand.InformRequestLocalUpdate:
                            item.Paramaters.Add(((InformRequestLocalUpdate)e).HdrType.ToString());
                            item.Paramaters.Add(((InformRequestLocalUpdate)e).HdrParam.ToString());
                            break;
                        case InformRequestBaseCommand.InformRequestGetUserListCommand:
                            item.Paramaters.Add(((InformRequestGetUserListCommand)e).PageNo.ToString());
                            break;
                        case InformRequestBaseCommand.InformRequestUserSelectCommand:
                            item.Paramaters.Add(((InformRequestUserSelectCommand)e).PageNo.ToString());
                            item.Paramaters.Add(((InformRequestUserSelectCommand)e).UserIndex.ToString());
                            break;
                        case InformRequestBaseCommand.InformRequestGetShareListCommand:
                            item.Paramaters.Add(((InformRequestGetShareListCommand)e).PageNo.ToString());
                            item.Paramaters.Add(((InformRequestGetShareListCommand)e).Mode.ToString());
                            item.Paramaters.Add(((InformRequestGetShareListCommand)e).FilterText);
                            break;
                        case InformRequestBaseCommand.InformRequestShareSelectCommand:
                            item.Paramaters.Add(((InformRequestShareSelectCommand)e).PageNo.ToString());
                            item.Paramaters.Add(((InformRequestShareSelectCommand)e).DeviceIndex.ToString());
                            break;
                        // This entry repeats SubCommand and DeviceID inside the parameter list and
                        // gives only the action parameter length, not the parameter bytes.
                        case InformRequestBaseCommand.InformRequestActionNotifyCommand:
                            item.Paramaters.Add(((InformRequestActionNotifyCommand)e).ProtocolVersion.ToString());
                            item.Paramaters.Add(((InformRequestActionNotifyCommand)e).SubCommand.ToString());
                            item.Paramaters.Add(((InformRequestActionNotifyCommand)e).DeviceID.ToString());
                            item.Paramaters.Add(((InformRequestActionNotifyCommand)e).ActionID.ToString());
                            item.Paramaters.Add(((InformRequestActionNotifyCommand)e).ActionParamLength.ToString());
                            break;
                    }
                    returnItem.Add(item);
                }

                // Serialized here to a string, so the result object carries JSON text rather than
                // the list itself.
                var json = JsonConvert.SerializeObject(returnItem);

                return new OkObjectResult(json);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }
        }

        /// <summary>
        /// Shape of each returned entry; Newtonsoft uses these property names as JSON keys, keeping
        /// the spelling Paramaters.
        /// </summary>
        private class InformRequest
        {
            public ulong DeviceId { get; set; }
            public string Name { get; set; }
            public List<string> Paramaters { get; set; }
        }
    }
}
