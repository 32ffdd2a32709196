/*
 * Drains the queue of response commands that the KVM extender manager has collected and returns
 * them to an HTTP caller as JSON. Get first checks the advanced-mode setting, then dequeues every
 * pending command and turns each one into a private ResponseRequest record. Each record holds the
 * device id, the runtime type name and a positional list of string parameters picked by the
 * command's SubCommand. The list is serialized with Newtonsoft.Json. Because items are removed as
 * they are read, each response is handed out once and a later call sees only newer ones.
 */
using System.Collections.Generic;
using System.Net;
using API.Interfaces;
using KVM.Protocol;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace API.Services
{
    /// <summary>
    /// Stateless apart from the static logger; all data comes from the shared
    /// KvmProtocol.ExtenderManager.ResponseForwardList, which this class only consumes.
    /// </summary>
    public class ResponseService : IResponseService
    {
        /// <summary>
        /// The log4net logger is named after the declaring type, found by reflection on the current
        /// method, so its entries are tagged with this class.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Flat shape sent to clients: Newtonsoft writes the property names as they stand, so the
        /// JSON keys are DeviceId, Name and Paramaters.
        /// </summary>
        private class ResponseRequest
        {
            public ulong DeviceId { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Values are positional: clients must know the order used for each SubCommand in Get,
            /// because no names travel with them.
            /// </summary>
            public List<string> Paramaters { get; set; }
        }
        /// <summary>
        /// Returns 409 Conflict when advanced mode is off, 200 with the JSON text when draining
        /// succeeds (an empty queue gives "[]"), and 500 if any step throws.
        /// </summary>
        public IActionResult Get()
        {
            // The check comes before the queue is touched, so while advanced mode is off responses
            // stay queued and are not lost.
            if(!GlobalSettings.Current.APIAdvancedMode)
                return new ConflictObjectResult("ApiAdvancedmode is disabled");
            try
            {
                List<ResponseRequest> responseRequestList = new List<ResponseRequest>();

                // TryDequeue removes each command as it is read; the loop ends when the queue
                // reports empty, so one call returns everything queued up to that moment.
                while (KvmProtocol.ExtenderManager.ResponseForwardList.TryDequeue(out KVM.Protocol.ControlProtocolCommands.Response.ResponseBaseCommand t))
                {
                    ResponseRequest responseRequest = new ResponseRequest();
                    responseRequest.Paramaters = new List<string>();
                    responseRequest.DeviceId = t.DeviceID;
                    // GetType gives the concrete runtime class, not ResponseBaseCommand, so
                    // clients can tell response kinds apart by this name.
                    responseRequest.Name = t.GetType().Name;
                    // Each case casts t to the class that matches that SubCommand value. If the
                    // object is of another class the cast throws, which ends up in the catch and a
                    // 500. SubCommand values with no case, such as 2, 7 or 8, produce a record
                    // with an empty parameter list.
                    switch (t.SubCommand)
                    {
                        case 1:
                            // DeviceID is sent again as the first status parameter even though it
                            // is already in the record's DeviceId field.
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).DeviceID.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).ConnectionStatus.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).DeviceType.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).FirmwareVersion.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).VideoPartnerIP.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).USBPartnerIP.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).AudioPartnerIP.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).RS232PartnerIP.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).PreviewPartnerIP.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).SwitchingManagerIP.ToString());
                            // DDCMonitorName is added without ToString, so a null name becomes a
                            // JSON null entry instead of throwing; the same holds for User,
                            // HashedPassword and SettingKey below.
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).DDCMonitorName);
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).UsbActive.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).UsbSenderLowSpeed.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).UsbURIMode.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseStatusCommand)t).UsbStatus.ToString());
                            break;
                        // Example: a ResponseSetRequestCommand from device 7 yields
                        // {"DeviceId":7,"Name":"ResponseSetRequestCommand","Paramaters":[ACK,SetSubCommand]}
                        // with both values as text.
                        case 3:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseSetRequestCommand)t).ACK.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseSetRequestCommand)t).SetSubCommand.ToString());
                            break;
                        // Only the destination channel is sent here, as a single parameter.
                        case 4:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestDestinationCommand)t).DestinationChannel.ToString());
                            break;
                        // Four values in the order ACK, Start, Length, Data; Data is sent as
                        // whatever its ToString returns.
                        case 5:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestRegisterCommand)t).ACK.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestRegisterCommand)t).Start.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestRegisterCommand)t).Length.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestRegisterCommand)t).Data.ToString());
                            break;
                        // Both login fields are sent as they are stored on the command, with no
                        // further processing.
                        case 6:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseSetRequestLoginCommand)t).User);
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseSetRequestLoginCommand)t).HashedPassword);
                            break;
                        // Order is key, type, value; the type and the value are turned into text
                        // separately.
                        case 9:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestSetting)t).SettingKey);
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestSetting)t).SettingType.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestSetting)t).SettingValue.ToString());
                            break;
                        // Id, then the video address, then the USB destination address.
                        case 10:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMvcSetup)t).Id.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMvcSetup)t).VideoAdress.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMvcSetup)t).UsbDestinationAdress.ToString());
                            break;
                        // Nine values: index, the virtual monitor's active flag, X and Y, the
                        // extender's video width and height, the monitor MAC and USB destination
                        // IP, and finally the device id.
                        case 11:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).Index.ToString());
                            // This reads through VirtualMonitor and then its Extender, so a null
                            // at any step throws and the whole call returns 500.
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).VirtualMonitor.active.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).VirtualMonitor.X.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).VirtualMonitor.Y.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).VirtualMonitor.Extender.VideoWidth.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).VirtualMonitor.Extender.VideoHeight.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).VirtualMonitor.monitor_mac.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).VirtualMonitor.usb_dst_ip.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestMgsSetup)t).DeviceID.ToString());
                            break;
                        // Requested and actual sizes are interleaved: requested width, width,
                        // requested height, height, then scale.
                        case 12:
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestPreview)t).RequestedWidth.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestPreview)t).Width.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestPreview)t).RequestedHeigth.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestPreview)t).Heigth.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestPreview)t).Scale.ToString());
                            break;
                        case 13:

                            // All fourteen values come from the ScalableMonitor object, from index
                            // and red-frame flag through position, layer, offsets and size, then
                            // video and USB endpoints, and finally status.
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.Index.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.ShowRedFrame.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.X.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.Y.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.Layer.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.OffsetX.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.OffsetY.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.Width.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.Height.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.VideoIp.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.VideoPort.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.UsbDestIp.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.UsbDestPort.ToString());
                            responseRequest.Paramaters.Add(((KVM.Protocol.ControlProtocolCommands.Response.ResponseGetRequestVsfSetup)t).ScalableMonitor.Status.ToString());
                            break;
                    }
                    // The record is added only after its switch finishes, so a command whose
                    // conversion throws is not in any list returned to the client.
                    responseRequestList.Add(responseRequest);
                }
                // The list is serialized to a JSON string here and that string becomes the result
                // value, rather than passing the list to MVC to format.
                var response = JsonConvert.SerializeObject(responseRequestList);
                return new OkObjectResult(response);
            }
            catch (System.Exception err)
            {
                // Only the exception message is logged; the client gets a bare 500 with no body.
                _logger.Error(err.Message);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }
    }
}
