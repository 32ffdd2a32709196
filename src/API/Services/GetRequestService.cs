/*
 * Sends protocol query commands to extenders over the switching-manager unicast UDP port. The
 * methods return once KvmProtocol.Send returns and carry no reply data, so 200 means only that the
 * command was sent. Every method that takes a string id first refuses with 409 unless advanced API
 * mode is on. It then finds the extender in KvmProtocol.ExtenderManager.AssociatedExtenders,
 * builds the command with that extender's own CommandFactory and sends it. Exceptions are logged
 * by message and answered with 500.
 */
using API.Interfaces;
using KVM.Protocol;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace API.Services
{
    public class GetRequestService : IGetRequestService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Returns 200 with no body; nothing is sent and neither the settings nor any extender
        /// state is checked.
        /// </summary>
        public IActionResult GetRequest()
        {
            return new OkResult();
        }

        public IActionResult GetRequestDestination(string id)
        {
            try
            {
                // Checked before the lookup, so while advanced mode is off the call answers 409
                // without touching any extender.
                if (GlobalSettings.Current.APIAdvancedMode == false)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                // Matches on the decimal text of the extender's ID value, so id must be written
                // exactly as that number prints, e.g. "42" rather than "042". With no match e is
                // null and the next line throws, which the catch turns into 500 rather than 404.
                var e = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(id));

                KvmProtocol.Send(e.ExtenderID, e.CommandFactory.MakeGetRequestDestinationCommand(KVM.Protocol.EnumCollection.DestinationChannel.Unknown), KVM.Protocol.EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }

            return new OkResult();
        }

        public IActionResult GetRequestMGSSetup(string id, uint index)
        {
            try
            {
                if (GlobalSettings.Current.APIAdvancedMode == false)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                // Same lookup as above; an unknown id likewise ends in 500.
                var e = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(id));

                // index goes unchanged into the MGS setup command; its range is not checked here.
                KvmProtocol.Send(e.ExtenderID, e.CommandFactory.MakeGetRequestMGSSetupCommand(index), KVM.Protocol.EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }

            return new OkResult();
        }

        public IActionResult GetRequestMVCSetup(string id, byte index)
        {
            try
            {
                if (GlobalSettings.Current.APIAdvancedMode == false)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                var e = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(id));

                // Same flow as the MGS setup request, but the index here is a byte rather than a
                // uint.
                KvmProtocol.Send(e.ExtenderID, e.CommandFactory.MakeGetRequestMVCSetupCommand(index), KVM.Protocol.EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }

            return new OkResult();
        }

        public IActionResult GetRequestSetting(string id)
        {
            try
            {
                if (GlobalSettings.Current.APIAdvancedMode == false)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                // Here id is not an extender id but a JSON object deserialized into SetRequest:
                // its Id picks the extender and its Key selects the setting, e.g. {"Id":"42",...}.
                // Malformed JSON throws and ends in 500.
                var setRequest = JsonConvert.DeserializeObject<Models.SetRequest>(id);
                var e = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(setRequest.Id));

                KvmProtocol.Send(e.ExtenderID, e.CommandFactory.MakeGetRequestSettingCommand(setRequest.Key), KVM.Protocol.EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }

            return new OkResult();
        }

        /// <summary>
        /// Unlike the other requests, this one does not require advanced API mode, and it answers
        /// an unknown extender with 404 instead of 500.
        /// </summary>
        public IActionResult GetRequestStatus(ulong extenderID)
        {
            try
            {
                // Zero works as a wildcard: the status request is broadcast through the extender
                // manager instead of sent to one extender.
                if (extenderID == 0)
                {
                    _logger.Info("searching for extenders, extender id was 0");
                    KvmProtocol.ExtenderManager.BroadcastStatusRequest();
                }
                else
                {
                    // Compares the numeric value directly, not its string form as the other
                    // methods do.
                    var e = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == extenderID);

                    if (e != null)
                    {
                        KvmProtocol.Send(e.ExtenderID, e.CommandFactory.MakeGetRequestStatusCommand(), KVM.Protocol.EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
                    }
                    else
                    {
                        return new NotFoundObjectResult("Extender was not found");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }

            return new OkResult();
        }
    }
}
