/*
 * Sends configuration commands to one associated KVM extender over KvmProtocol. Every method
 * except the parameterless SetRequest returns 409 when GlobalSettings.Current.APIAdvancedMode is
 * off. It then looks for the extender whose ExtenderID value, written as a string, equals
 * setRequest.Id, and returns 404 if none matches. Next it builds a command with that extender's
 * CommandFactory and sends it to the SWITCHING_MANAGER_SEND_UNICAST port. A parse or conversion
 * failure on a request field throws, and the exception is logged and returned as 500. Otherwise
 * the method returns 200, which means the command was sent, not that the device applied it.
 */
using API.Interfaces;
using API.Models;
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.Classes.Extender.UVX;
using EnumCollection = KVM.Protocol.EnumCollection;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace API.Services
{
    public class SetRequestService : ISetRequestService
    {
        /// <summary>
        /// Static logger shared by all instances and named after this type.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns 200 without checking advanced mode or contacting any extender.
        /// </summary>
        public IActionResult SetRequest()
        {
            return new OkResult();
        }

        public IActionResult SetRequestDestination(SetRequest setRequest)
        {
            // Here the mode check sits before the try, so nothing below runs while advanced mode
            // is off.
            if (!GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is disabled");
            }

            try
            {
                // This is an exact string comparison with ExtenderID.Value.ToString(), so an Id
                // with padding or extra whitespace finds nothing, and a null Id never matches. If
                // several extenders match, FirstOrDefault takes the first.
                BaseKvmExtender extender = KvmProtocol
                                                .ExtenderManager
                                                .AssociatedExtenders
                                                .FirstOrDefault(x =>
                                                            x.ExtenderID.Value.ToString()
                                                            .Equals(setRequest.Id));
                if (extender == null)
                {
                    return new NotFoundResult();
                }

                KvmProtocol.Send(extender.ExtenderID,
                                 extender
                                 .CommandFactory
                                 .MakeSetRequestDestinationCommand(BitConverter.ToUInt32(
                                                                       IPAddress.Parse(setRequest.Dest_Ip)
                                                                       .GetAddressBytes(), 0),
                                                                       (EnumCollection.DestinationChannel)Convert.ToUInt32(setRequest.Channel)),
                                 EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        public IActionResult SetRequestLogin(SetRequest setRequest)
        {
            try
            {
                if (!GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                BaseKvmExtender extender = KvmProtocol
                                            .ExtenderManager
                                            .AssociatedExtenders
                                            .FirstOrDefault(x =>
                                                   x.ExtenderID.Value.ToString()
                                                            .Equals(setRequest.Id));
                if (extender == null)
                {
                    return new NotFoundResult();
                }

                // The login flag and user name are passed to the command factory unchanged.
                KvmProtocol.Send(extender.ExtenderID,
                                 extender
                                    .CommandFactory
                                        .MakeSetRequestLoginCommand(setRequest.IsLoggedIn,
                                                                    setRequest.Username),
                                 EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        public IActionResult SetRequestMgsSetup(SetRequest setRequest)
        {
            try
            {
                if (!GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                // The monitor is built before the extender lookup, so an unparsable Monitor_Ip or
                // Usb_Dest_Ip gives 500 even when the Id matches no extender. Active becomes 1 or
                // 0, and both addresses use the same byte-order conversion as
                // SetRequestDestination.
                VirtualMonitor monitor = new VirtualMonitor
                {
                    active = setRequest.Active ? (byte)1 : (byte)0,
                    X = setRequest.X,
                    Y = setRequest.Y,
                    W = setRequest.Width,
                    H = setRequest.Height,
                    monitor_mac = BitConverter.ToUInt32(IPAddress.Parse(setRequest.Monitor_Ip).GetAddressBytes(), 0),
                    usb_dst_ip = BitConverter.ToUInt32(IPAddress.Parse(setRequest.Usb_Dest_Ip).GetAddressBytes(), 0),
                };

                BaseKvmExtender extender = KvmProtocol
                                            .ExtenderManager
                                            .AssociatedExtenders
                                            .FirstOrDefault(x =>
                                                   x.ExtenderID.Value.ToString()
                                                            .Equals(setRequest.Id));
                if (extender == null)
                {
                    return new NotFoundResult();
                }

                // Convert.ToUInt32 throws OverflowException for a negative Index, which ends as
                // 500. The third argument is always true here.
                KvmProtocol.Send(extender.ExtenderID,
                                 extender
                                    .CommandFactory
                                        .MakeSetRequestMGSSetupCommand(Convert.ToUInt32(setRequest.Index),
                                                                        monitor, true, setRequest.mgsMulticastAddress),
                                 EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        public IActionResult SetRequestMvcSetup(SetRequest setRequest)
        {
            try
            {
                if (!GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                BaseKvmExtender extender = KvmProtocol
                                            .ExtenderManager
                                            .AssociatedExtenders
                                            .FirstOrDefault(x =>
                                                   x.ExtenderID.Value.ToString()
                                                            .Equals(setRequest.Id));
                if (extender == null)
                {
                    return new NotFoundResult();
                }

                // Convert.ToByte limits Index to 0 to 255, so for example 256 throws
                // OverflowException and returns 500 after the lookup succeeded.
                var id = Convert.ToByte(setRequest.Index);
                var videoIp = BitConverter.ToUInt32(IPAddress.Parse(setRequest.VideoIp).GetAddressBytes(), 0);
                var usbIp = BitConverter.ToUInt32(IPAddress.Parse(setRequest.Usb_Dest_Ip).GetAddressBytes(), 0);

                KvmProtocol.Send(extender.ExtenderID,
                                extender
                                    .CommandFactory
                                        .MakeSetRequestMVCSetupCommand(id,videoIp,usbIp), EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);

            }

            return new OkResult();
        }

        public IActionResult SetRequestSetting(SetRequest setRequest)
        {
            try
            {
                if (!GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                // GetValidObject returns either the value to send or an IActionResult meaning that
                // no value field was set. It runs before the lookup, so a request with no value
                // gets 500 even for an unknown Id.
                object value = GetValidObject(setRequest);
                if (value is IActionResult)
                {
                    return (IActionResult)value;
                }

                BaseKvmExtender extender = KvmProtocol
                                            .ExtenderManager
                                            .AssociatedExtenders
                                            .FirstOrDefault(x =>
                                                   x.ExtenderID.Value.ToString()
                                                            .Equals(setRequest.Id));
                if (extender == null)
                {
                    return new NotFoundResult();
                }

                // Type is converted and cast to UvxGeneralSettingsDataType, but this method does
                // not compare it with the kind of value GetValidObject produced.
                KvmProtocol.Send(extender.ExtenderID, extender
                                                    .CommandFactory
                                                    .MakeSetRequestSettingCommand(setRequest.Key,
                                                                                 (UvxGeneralSettingsDataType)Convert.ToUInt32(setRequest.Type),
                                                                                 value), EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        public IActionResult SetRequestShareList(SetRequest setRequest)
        {

            try
            {
                if (!GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }

                BaseKvmExtender extender = KvmProtocol
                                            .ExtenderManager
                                            .AssociatedExtenders
                                            .FirstOrDefault(x =>
                                                   x.ExtenderID.Value.ToString()
                                                            .Equals(setRequest.Id));
                if (extender == null)
                {
                    return new NotFoundResult();
                }

                // Each conversion can throw for non-numeric or negative input, and the caller then
                // gets 500.
                uint pageNo = Convert.ToUInt32(setRequest.PageNo);
                uint pageMax = Convert.ToUInt32(setRequest.PageMax);
                uint length = Convert.ToUInt32(setRequest.Length);
                // Length is passed twice, once as uint and once as int. Name is wrapped in a
                // one-element array, so one request carries one name, and the last argument is
                // always null.
                ITransceiveable command = extender
                                          .CommandFactory
                                          .MakeSetRequestShareListCommand(pageNo,
                                                                        pageMax,
                                                                        length, new string[] { setRequest.Name },
                                                                        Convert.ToInt32(setRequest.Length),
                                                                        null);
                KvmProtocol.Send(extender.ExtenderID, command, EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        /// <summary>
        /// Make ValidObject for object
        /// </summary>
        /// <param name="setRequest"></param>
        /// <returns></returns>
        private object GetValidObject(SetRequest setRequest)
        {
            // The checks run in a fixed order and the first field that is set wins. With Bool
            // "false" and Int "5", the command carries false. The comparison is case-sensitive, so
            // "True" falls through to the later checks.
            if (setRequest.Bool == "true")
            {
                return true;
            }
            if (setRequest.Bool == "false")
            {
                return false;
            }
            if (setRequest.Int != null)
            {
                // A non-numeric Int throws FormatException here; the caller's try catches it and
                // returns 500.
                int value = Convert.ToInt32(setRequest.Int);
                return value;
            }
            if (setRequest.String != null)
            {
                string value = setRequest.String;
                return value;
            }
            if (setRequest.Array != null)
            {
                // The Array field is wrapped as a single element, not split, so "a,b" becomes one
                // string "a,b".
                string[] value = new string[] { setRequest.Array };
                return value;
            }

            // Reached only when no value field is set. The caller detects this by type and returns
            // it directly.
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
        }
    }
}
