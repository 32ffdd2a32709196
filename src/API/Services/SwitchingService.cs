/*
 * Turns web API requests into actions on KVM extenders, multi-monitor glide-and-switch (MGS)
 * configurations, virtual machines and scalable configurations. Every extender is found by
 * comparing the request's id string with the decimal text of ExtenderID.Value across
 * KvmProtocol.ExtenderManager.AssociatedExtenders. The methods hold no state of their own and read
 * and change shared static stores such as ExtenderManager, MGSConfiguration and
 * VirtualMachineManager. Most changing calls first return 409 Conflict when
 * GlobalSettings.Current.APIAdvancedMode is on. Unknown ids give 404, and exceptions caught in a
 * try block are logged and give 500.
 */
using API.Interfaces;
using API.Models;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.FlexLine;
using KVM.Protocol.Classes.Extender.MC_Scalable.Scalable;
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.Classes.Features;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace API.Services
{
    public class SwitchingService : ISwitchingService
    {
        /// <summary>
        /// One static log4net logger for the class, named after the declaring type found through
        /// reflection, so every instance writes under the same logger name.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        public ControllerBase Controller { get; set; }

        /// <summary>
        /// Connects the source extender to each destination in list order, using the default
        /// channels of DoConnect. The requested channel names only go into the debug log here and
        /// set no channel flags, unlike ConnectionsCrossover.
        /// </summary>
        public IActionResult Connections(ConnectionsJson connections, string username)
        {
            // Checked before any lookup, so in advanced mode nothing is connected and the caller
            // gets 409 with a fixed message.
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                // The match uses exact string equality, so the id must be in the same decimal form
                // as ExtenderID.Value.ToString(). For example, "007" does not match an extender
                // whose id is 7. With duplicate ids, the first match in the list wins.
                var extender =
                    KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(connections.sourceId));
                if (extender == null)
                {
                    Logger.Error("extender was null");
                    return new NotFoundResult();
                }

                // monCount is the position in destinationIds, used to pick the monitor id at the
                // same position in the parallel monitorIds array.
                int monCount = 0;
                foreach (string entry in connections.destinationIds)
                {
                    BaseKvmExtender kvmExtender =
                        KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(entry));
                    if (kvmExtender == null)
                    {
                        Logger.Error("Extender object is null. Should not be.");
                        // The counter still moves on for a destination that is not found, so later
                        // destinations stay paired with the right monitorIds entry.
                        monCount += 1;
                        continue;
                    }

                    // Monitor ids apply only when monitorIds has exactly as many entries as
                    // destinationIds. On a length mismatch, all of them are ignored. For example,
                    // with destinations ["5","9"] and monitors ["","2"], destination 5 gets no
                    // monitor id and destination 9 gets monitor 2. A value that is not a number or
                    // is over 255 makes Convert.ToByte throw, which leads to 500, and destinations
                    // handled before that stay connected.
                    if (connections.monitorIds != null && connections.monitorIds.Length == connections.destinationIds.Length && !connections.monitorIds[monCount].Equals("") && kvmExtender.IsMultiviewSupported)
                    {
                        ((IMultiviewExtender)kvmExtender).CurrentMvMonitorId = Convert.ToByte(connections.monitorIds[monCount]);
                    }

                    monCount += 1;
                    // Runs after CurrentMvMonitorId is set, so the chosen multiview monitor is
                    // already set on the destination when the connect starts.
                    extender.DoConnect(kvmExtender);
                    // Builds a space-separated list of channel names only for the log line below.
                    string channels = "";
                    foreach (var channel in connections.channels)
                    {
                        channels += channel + " ";
                    }
                    Logger.Debug("User: " + username + ", connected " + extender.Id + " to " + kvmExtender.Id + ", involved channels: " + channels);
                }
            }
            catch (Exception e)
            {
                // Message and stack trace are logged on separate lines before the generic 500
                // reply, and the exception is not passed to the caller.
                Logger.Error("Error while setting connections!");
                Logger.Error("The following exception was thrown " + e.Message);
                Logger.Error("with the following stacktrace " + e.StackTrace);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        /// <summary>
        /// Like Connections, but sets the channel flags on both ends before each DoConnect. The
        /// "video" and "video1" requests are crossed over between source and destination.
        /// </summary>
        public IActionResult ConnectionsCrossover(ConnectionsJson connections, string username)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                var extender =
                    KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(connections.sourceId));
                if (extender == null)
                {
                    Logger.Error("extender was null");
                    return new NotFoundResult();
                }

                int monCount = 0;
                foreach (var entry in connections.destinationIds)
                {
                    // Clears the source's flags at the start of every loop pass, even when the
                    // destination is later missing, so flags set for one destination never carry
                    // over to the next.
                    SetChannelsFalse(extender);

                    BaseKvmExtender kvmExtender =
                        KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(entry));
                    if (kvmExtender == null)
                    {
                        Logger.Error("Extender object is null. Should not be.");
                        monCount += 1;
                        continue;
                    }
                    // The destination's flags are cleared too, so only the channels named in this
                    // request are set on it.
                    SetChannelsFalse(kvmExtender);

                    // Same positional pairing and length rule for monitor ids as in Connections.
                    if (connections.monitorIds != null && connections.monitorIds.Length == connections.destinationIds.Length && !connections.monitorIds[monCount].Equals("") && kvmExtender.IsMultiviewSupported)
                    {
                        ((IMultiviewExtender)kvmExtender).CurrentMvMonitorId = Convert.ToByte(connections.monitorIds[monCount]);
                    }

                    monCount += 1;

                    foreach (var channel in connections.channels)
                    {
                        // Unknown channel names fall through the switch and are ignored. For
                        // example, ["video","audio"] sets the source's Video and Audio flags and
                        // the destination's Video1 and Audio flags. "usbhid", "usb2.0", "audio"
                        // and "serial" set the same flag on both sides.
                        switch (channel)
                        {
                            case "video":
                                extender.ConnectChanelVideo = true;
                                kvmExtender.ConnectChanelVideo1 = true;
                                break;
                            case "video1":
                                extender.ConnectChanelVideo1 = true;
                                kvmExtender.ConnectChanelVideo = true;
                                break;
                            case "usbhid":
                                extender.ConnectChanelUSBHID = true;
                                kvmExtender.ConnectChanelUSBHID = true;
                                break;
                            case "usb2.0":
                                extender.ConnectChanelUSB2 = true;
                                kvmExtender.ConnectChanelUSB2 = true;
                                break;
                            case "audio":
                                extender.ConnectChanelAudio = true;
                                kvmExtender.ConnectChanelAudio = true;
                                break;
                            case "serial":
                                extender.ConnectChanelSerial = true;
                                kvmExtender.ConnectChanelSerial = true;
                                break;
                        }
                    }

                    // Runs only after the flags for this destination are fully set by the switch
                    // above.
                    extender.DoConnect(kvmExtender);

                    string channels = "";
                    foreach (var channel in connections.channels)
                    {
                        channels += channel + " ";
                    }
                    Logger.Debug("User: " + username + ", connected(crossover) " + extender.Id + " to " + kvmExtender.Id + ", involved channels: " + channels);
                }
            }
            catch (Exception)
            {
                // Unlike Connections, this catch logs no exception details.
                Logger.Error("error while setting connections");
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        /// <summary>
        /// Deletes an MGS configuration found by comparing mgsId with the default text form of its
        /// Guid ID. There is no advanced-mode check and no try block, so an exception thrown by the
        /// delete reaches the caller.
        /// </summary>
        public IActionResult DeleteMgsConfig(string mgsId, string username)
        {
            // Guid.ToString() gives the lowercase, hyphenated form, so an id sent in braces or in
            // upper case is not found and gives 404.
            MGSConfiguration config = MGSConfiguration.AllMGSConfigurations.FirstOrDefault(x => x.ID.ToString().Equals(mgsId));
            if (config == null)
            {
                return new NotFoundResult();
            }
            MGSConfiguration.DeleteMGSConfiguration(config, true);
            // config.Name is still read after the delete call, from the object already held here.
            Logger.Debug("User: " + username + ", deleted mgs " + config.Name);

            return new OkResult();
        }

        /// <summary>
        /// Disconnects each destination. A destination with a paired monitor id has only that
        /// multiview monitor disconnected. Otherwise it is disconnected only if it is a remote.
        /// </summary>
        public IActionResult Disconnect(ConnectionsJson connections, string username)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                int monitorCount = 0;
                foreach (string id in connections.destinationIds)
                {
                    BaseKvmExtender kvmExtender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(id));
                    if (kvmExtender == null)
                    {
                        // Unlike Connections, a missing destination ends the whole request with
                        // 404 at once, and destinations handled before it stay disconnected.
                        return new NotFoundResult();
                    }
                    // Same positional pairing of monitorIds and destinationIds as in the connect
                    // methods. monitorCount advances at the end of every pass that was not cut
                    // short.
                    if (connections.monitorIds != null && connections.monitorIds.Length == connections.destinationIds.Length && !connections.monitorIds[monitorCount].Equals("") && kvmExtender.IsMultiviewSupported)
                    {
                        var monitorId = Convert.ToByte(connections.monitorIds[monitorCount]);
                        ((IMultiviewExtender)kvmExtender).DisconnectMvMonitor(true, monitorId, true);

                    }
                    else if (kvmExtender.IsRemote)
                    {
                        // A destination that is not a remote and has no usable monitor id is
                        // passed over without any action or log entry.
                        kvmExtender.Disconnect(true, false);
                        Logger.Debug("User: " + username + ", disconnected " + kvmExtender.Id);
                    }
                    monitorCount += 1;
                }

                return new OkResult();
            }
            catch (Exception e)
            {
                Logger.Error("Error disconnect! Something went wrong!");
                Logger.Error("The following exception was thrown " + e.Message);
                Logger.Error("with the following stacktrace " + e.StackTrace);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Serializes all MGS configurations to a JSON string with Newtonsoft first, so the reply
        /// body holds that prepared text and not the list object.
        /// </summary>
        public IActionResult GetMgsConfig()
        {
            List<MGSConfiguration> configs = MGSConfiguration.AllMGSConfigurations;
            string json = JsonConvert.SerializeObject(configs);
            return new OkObjectResult(json);
        }

        /// <summary>
        /// Creates an MGS configuration when mgsId is null or empty, and otherwise rebuilds the
        /// existing one under the same Guid. In both cases, virtual monitors get ids 0, 1, 2… in
        /// list order and take their sizes and offsets from the request. Each monitor gets the
        /// addresses of its extender and of that extender's USB partner.
        /// </summary>
        public IActionResult Mgs(string mgsId, string name, List<MgsVirtualMonitor> monitorList, string username)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                // Only the empty string is refused here. A null name passes this check.
                if (name == "")
                {
                    Logger.Error("missing name");
                    return new NotFoundResult();
                }

                if (monitorList == null)
                {
                    Logger.Error("mgs config was null");
                    return new NotFoundResult();
                }

                MGSConfiguration conf;

                // An empty or null id means create. Any other value is parsed as a Guid below, and
                // a malformed Guid throws FormatException, which gives 500.
                if (String.IsNullOrEmpty(mgsId))
                {
                    conf = new MGSConfiguration(name);
                    // mID counts up once per list entry, so the first virtual monitor has id 0,
                    // the second 1, and so on, in the order of monitorList.
                    byte mID = 0;
                    foreach (MgsVirtualMonitor vMon in monitorList)
                    {
                        // The cast throws InvalidCastException when the matched extender does not
                        // implement IMouseGlideNSwitchExtender. When no extender matches, Extender
                        // is null and the address lookup below throws. Either way the catch
                        // returns 500, and no configuration is added, because the add comes after
                        // this loop.
                        VirtualMonitor virtualMonitor = new VirtualMonitor()
                        {
                            id = mID++,
                            HasUsb = vMon.hasUSB,
                            W = (ushort)vMon.width,
                            H = (ushort)vMon.height,
                            X = (ushort)vMon.xOffset,
                            Y = (ushort)vMon.yOffset,
                            active = 1,
                            Extender = (IMouseGlideNSwitchExtender)KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(vMon.ExtenderId))
                        };
                        // monitor_mac comes from the extender's own id, and usb_dst_ip from the id
                        // of its USB partner, both through KvmProtocol.GetAddressfromID.
                        virtualMonitor.monitor_mac =
                            KvmProtocol.GetAddressfromID(virtualMonitor.Extender.ExtenderID);
                        virtualMonitor.usb_dst_ip =
                            KvmProtocol.GetAddressfromID(virtualMonitor.Extender.UsbPartnerID);
                        conf.ConfiguredVirtualMonitors.Add(virtualMonitor);
                    }

                    // The configuration is registered before the per-monitor updates, so each
                    // UpdateMGSConfiguredMonitor call can refer to a configuration that is already
                    // stored.
                    MGSConfiguration.AddMGSConfiguration(conf, true);
                    foreach (var virtualMonitor in conf.ConfiguredVirtualMonitors)
                    {
                        MGSConfiguration.UpdateMGSConfiguredMonitor(
                            (ulong)virtualMonitor.Extender.ExtenderID, conf, false, true);
                    }

                    string monitors = "";
                    foreach (var m in monitorList)
                    {
                        monitors += m.ExtenderId + " ";
                    }
                    Logger.Debug("User: " + username + ", added mgs " + conf.Name + ", virtual monitors " + monitors);
                }
                else
                {
                    // Editing keeps the Guid and the old multicast address, and replaces the name
                    // and the whole monitor list.
                    Guid guid = Guid.Parse(mgsId);
                    MGSConfiguration oldConfig = MGSConfiguration.GetConfigurationByID(guid);
                    if (oldConfig == null)
                    {
                        Logger.Error("mgs config was not found");
                        return new NotFoundResult();
                    }
                    conf = new MGSConfiguration(guid, name, oldConfig.MgsMulticastAddress);
                    byte mID = 0;
                    foreach (MgsVirtualMonitor vMon in monitorList)
                    {
                        VirtualMonitor virtualMonitor = new VirtualMonitor()
                        {
                            id = mID++,
                            HasUsb = vMon.hasUSB,
                            W = (ushort)vMon.width,
                            H = (ushort)vMon.height,
                            X = (ushort)vMon.xOffset,
                            Y = (ushort)vMon.yOffset,
                            active = 1,
                            Extender = (IMouseGlideNSwitchExtender)KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(vMon.ExtenderId))
                        };
                        // Only in the edit path is each listed extender disconnected before it is
                        // added to the rebuilt configuration.
                        virtualMonitor.Extender.Disconnect(true, true);
                        virtualMonitor.monitor_mac =
                            KvmProtocol.GetAddressfromID(virtualMonitor.Extender.ExtenderID);
                        virtualMonitor.usb_dst_ip =
                            KvmProtocol.GetAddressfromID(virtualMonitor.Extender.UsbPartnerID);
                        conf.ConfiguredVirtualMonitors.Add(virtualMonitor);
                    }

                    // Replaces the stored configuration as a whole before the monitors are
                    // updated, which is the same order as the create path.
                    MGSConfiguration.ReplaceMGSConfiguration(conf);
                    foreach (var virtualMonitor in conf.ConfiguredVirtualMonitors)
                    {
                        MGSConfiguration.UpdateMGSConfiguredMonitor(
                            virtualMonitor.ExtenderId, conf, false, true);
                    }

                    string monitors = "";
                    foreach (var m in monitorList)
                    {
                        monitors += m.ExtenderId + " ";
                    }
                    Logger.Debug("User: " + username + ", edited mgs " + conf.Name + ", virtual monitors " + monitors);
                }

                return new OkResult();
            }
            catch (Exception e)
            {
                Logger.Error("Mgs Error!");
                Logger.Error("The following exception was thrown " + e.Message);
                Logger.Error("with the following stacktrace " + e.StackTrace);

                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }


        /// <summary>
        /// Always answers 501 Not Implemented.
        /// </summary>
        public IActionResult Preview()
        {
            return new StatusCodeResult(StatusCodes.Status501NotImplemented);
        }

        /// <summary>
        /// Returns every virtual machine with its credentials. When a gateway is attached, it is
        /// added as an ExtenderJson built by reflection.
        /// </summary>
        public IActionResult GetVirtualMachines()
        {
            List<KVM.Protocol.Classes.VirtualMachine> vms = VirtualMachineManager.VirtualMachines;
            List<JsonVirtualMachine> returnVms = new List<JsonVirtualMachine>();
            foreach (VirtualMachine vm in vms)
            {
                var currentVm = new JsonVirtualMachine()
                {
                    VirtualMachineCredentials = vm.VirtualMachineCredentials
                };
                if (vm.Gateway != null)
                    currentVm.Gateway = CreateExtenderJsonFromExtender(vm.Gateway);
                returnVms.Add(currentVm);
            }

            return new OkObjectResult(returnVms);
        }

        public IActionResult GetFreeVirtualMachines()
        {
            // Returns the manager's VirtualMachine objects directly, without turning them into
            // JsonVirtualMachine as GetVirtualMachines does.
            List<KVM.Protocol.Classes.VirtualMachine> freeVms = VirtualMachineManager.GetFreeVirtualMachines();
            return new OkObjectResult(freeVms);
        }

        /// <summary>
        /// Attaches a flex gateway extender to a virtual machine found by exact, case-sensitive
        /// credential name. There is no advanced-mode check.
        /// </summary>
        public IActionResult ConnectGwToVirtualMachine(string extenderId, string virtualMachineName, string username)
        {
            BaseKvmExtender gw = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderId));
            // The "is" test is false both for a missing extender and for one that is not a
            // BaseFlexKvmExtender, so both cases give the same 404.
            if (!(gw is BaseFlexKvmExtender))
            {
                Logger.Error("ExtenderId was null");
                return new NotFoundResult();
            }
            VirtualMachine vm =
                VirtualMachineManager.VirtualMachines.FirstOrDefault(x =>
                    x.VirtualMachineCredentials.Name.Equals(virtualMachineName));
            if (vm == null)
            {
                Logger.Error("VirtualMachine was null");
                return new NotFoundResult();
            }
            // The manager is called with the gateway's id text and the machine's name, not with
            // the objects found here.
            VirtualMachineManager.ConnectGwToVirtualMachine(((BaseFlexKvmExtender)gw).ExtenderID.Value.ToString(),
                vm.VirtualMachineCredentials.Name);
            Logger.Debug("User: " + username + ", connected Gateway " + gw.Id + " to virtual machine " + vm.VirtualMachineCredentials.Name);
            return new OkResult();
        }

        /// <summary>
        /// Detaches whatever gateway the named virtual machine has. An unknown name gives 404.
        /// </summary>
        public IActionResult DisconnectGwAndVirtualMachine(string virtualMachineName, string username)
        {
            VirtualMachine vm =
                VirtualMachineManager.VirtualMachines.FirstOrDefault(x =>
                    x.VirtualMachineCredentials.Name.Equals(virtualMachineName));
            if (vm == null)
            {
                Logger.Error("VirtualMachine was null");
                return new NotFoundResult();
            }
            // The log is written before the disconnect call, so it reads vm.Gateway first. With no
            // gateway, the null-conditional puts empty text in the message.
            Logger.Debug("User: " + username + ", disconnected Gateway " + vm.Gateway?.Id + " from virtual machine " + vm.VirtualMachineCredentials.Name);
            VirtualMachineManager.DisconnectGwAndVirtualMachine(vm.VirtualMachineCredentials.Name);
            return new OkResult();

        }

        /// <summary>
        /// Lists the scalable configurations of one SCKvmExtender as id, index and name triples. An
        /// extender of any other type gives 409 and not 404.
        /// </summary>
        public IActionResult GetScalableConfigsForExtender(string extenderId)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                // A null or empty id is refused before the lookup, and both give 404.
                if (extenderId == null || extenderId == "")
                {
                    Logger.Error("missing extenderId");
                    return new NotFoundResult();
                }
                BaseKvmExtender extender =
                    KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderId));

                if (extender == null)
                {
                    Logger.Error("extender not found");
                    return new NotFoundResult();
                }
                if (extender is SCKvmExtender)
                {
                    SCKvmExtender sck = (SCKvmExtender)extender;
                    List<ScalableConfiguration> configurations = sck.ScalableConfigurations;
                    List<ScalableConfigurationJson> configsJson = new List<ScalableConfigurationJson>();
                    foreach (ScalableConfiguration config in configurations)
                    {
                        var configJson = new ScalableConfigurationJson();
                        // Each entry repeats the request's id, parsed to a number, and not the id
                        // read from the extender.
                        configJson.ExtenderID = Convert.ToUInt64(extenderId);
                        configJson.Index = config.Index;
                        configJson.Name = config.Name;
                        configsJson.Add(configJson);
                    }
                    return new OkObjectResult(configsJson);
                }
                else
                {
                    Logger.Error("no Scalable Extender");
                    return new ConflictObjectResult("no Scalable Extender");
                }
            }
            catch (Exception)
            {
                Logger.Error("Error getting Scalable Configs, something went wrong");
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Renames, in place, the configuration with the given index on the given SCKvmExtender.
        /// The new name is written straight into the object held in sck.ScalableConfigurations.
        /// </summary>
        public IActionResult RenameScalableConfiguration(ScalableConfigurationJson configuration, string username)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                // The numeric ExtenderID from the JSON body is turned into text so it can use the
                // same string match as the other lookups.
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(configuration.ExtenderID.ToString()));

                if (extender == null)
                {
                    Logger.Error("extender not found");
                    return new NotFoundResult();
                }
                if (extender is SCKvmExtender)
                {
                    SCKvmExtender sck = (SCKvmExtender)extender;
                    ScalableConfiguration config = sck.ScalableConfigurations.FirstOrDefault(x => x.Index.Equals(configuration.Index));
                    if (config == null)
                    {
                        Logger.Error("no config found");
                        return new NotFoundResult();
                    }
                    string oldName = config.Name;
                    config.Name = configuration.Name;
                    Logger.Debug("User: " + username + ", renamed scalable config " + oldName + " to " + config.Name);
                    return new OkResult();
                }
                else
                {
                    Logger.Error("no Scalable Extender");
                    return new ConflictObjectResult("no Scalable Extender");
                }
            }
            catch (Exception)
            {
                Logger.Error("Error renaming Scalable Configs, something went wrong");
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }
        /// <summary>
        /// Applies the scalable configuration with the given index to one SCKvmExtender. When that
        /// extender belongs to an MGS configuration, the same index is also applied to the other
        /// extenders in that configuration.
        /// </summary>
        public IActionResult ApplyScalableConfiguration(string extenderId, int index, string username)
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderId));

                if (extender == null)
                {
                    Logger.Error("extender not found");
                    return new NotFoundResult();
                }
                if (extender is SCKvmExtender)
                {
                    SCKvmExtender sck = (SCKvmExtender)extender;
                    ScalableConfiguration config = sck.ScalableConfigurations.FirstOrDefault(x => x.Index == index);
                    if (config == null)
                    {
                        Logger.Error("no config found");
                        return new NotFoundResult();
                    }
                    // The requested extender is handled first. If it has no configuration with
                    // that index, the method returns 404 before any MGS partner is touched.
                    sck.ApplyVsfScenario(config);
                    Logger.Debug("User: " + username + ", applied Scalable Configuration " + config.Name + " to " + sck.Id);
                    // Spreading to partners happens only when the extender is part of an MGS
                    // configuration. For example, if A, B and C share one and index 2 is applied
                    // to A, then B gets its own index-2 configuration. C is passed over if it is
                    // not an SCKvmExtender or has no index 2.
                    if (MGSConfiguration.IsExtenderInConfig(sck))
                    {
                        MGSConfiguration configuration = MGSConfiguration.GetMGSConfigurationByExtender(sck);
                        foreach (var virtualMonitor in configuration.ConfiguredVirtualMonitors)
                        {
                            // Skips the requesting extender's own entry so it is not applied a
                            // second time.
                            if (virtualMonitor.ExtenderId != sck.ExtenderID.Value)
                            {
                                var otherSck = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(ext => ext.ExtenderID.Value == virtualMonitor.ExtenderId);
                                SCKvmExtender newConfigSck = otherSck as SCKvmExtender;
                                if (newConfigSck != null)
                                {
                                    ScalableConfiguration newConfig = newConfigSck.ScalableConfigurations.FirstOrDefault(x => x.Index == index);
                                    if (newConfig != null)
                                    {
                                        newConfigSck.ApplyVsfScenario(newConfig);
                                        Logger.Debug("User: " + username + ", applied Scalable Configuration " + newConfig.Name + " to " + otherSck.Id);
                                    }
                                }
                            }
                        }
                    }
                    return new OkResult();
                }
                else
                {
                    Logger.Error("no Scalable Extender");
                    return new ConflictObjectResult("no Scalable Extender");
                }
            }
            catch (Exception)
            {
                Logger.Error("Error renaming Scalable Configs, something went wrong");
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Disconnects every multiview monitor of one UVX extender. A missing extender and one of
        /// any other type both give 404, because the "as" cast yields null for both. There is no
        /// advanced-mode check and no try block.
        /// </summary>
        public IActionResult DisconnectAllVirtualMonitors(string extenderID, string username)
        {
            var mvExtender =
                KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x =>
                    x.ExtenderID.Value.ToString().Equals(extenderID)) as BaseUVXKvmExtender;
            if (mvExtender != null)
            {
                mvExtender.DisconnectAllMvMonitors(true);
                Logger.Debug("User: " + username + ", disconnected all Multiview Monitors of " + mvExtender.Id);
                return new OkResult();
            }
            return new NotFoundResult();
        }

        /// <summary>
        /// Turns off all six channel flags so a later crossover connect starts from a state where
        /// no channel is selected.
        /// </summary>
        private void SetChannelsFalse(BaseKvmExtender baseKvmExtender)
        {
            baseKvmExtender.ConnectChanelVideo = false;
            baseKvmExtender.ConnectChanelVideo1 = false;
            baseKvmExtender.ConnectChanelUSBHID = false;
            baseKvmExtender.ConnectChanelUSB2 = false;
            baseKvmExtender.ConnectChanelAudio = false;
            baseKvmExtender.ConnectChanelSerial = false;
        }

        /// <summary>
        /// Builds an ExtenderJson from any extender by reading all its public properties through
        /// reflection. A property with a public setter goes into Settings. A property that has no
        /// setter, or whose setter is not public, goes into Info, so every property lands in
        /// exactly one of the two.
        /// </summary>
        private ExtenderJson CreateExtenderJsonFromExtender(BaseKvmExtender extender)
        {
            var serializeExtender = new ExtenderJson();
            try
            {
                // DeviceId uses the same decimal text that the lookups elsewhere in this class
                // match against.
                serializeExtender.DeviceId = extender.ExtenderID.Value.ToString();
                PropertyInfo[] properties = extender.GetType().GetProperties();
                for (int i = 0; i < properties.Length; i++)
                {
                    var prop = properties[i];
                    // GetSetMethod(true) also returns a non-public setter, so a property with a
                    // private setter fails the IsPublic test here and goes to Info.
                    if (prop.CanWrite && prop.GetSetMethod(true).IsPublic)
                    {
                        // ID lists are stored as the list value. A property typed IKvmExtender is
                        // stored as the other extender's Name, or null, and not as the object
                        // itself. Every other property is stored as its value.
                        if (typeof(List<UInt64>).IsAssignableFrom(prop.PropertyType))
                        {
                            serializeExtender.Settings.Add(prop.Name, prop.GetValue(extender));
                        }
                        else if (prop.PropertyType == typeof(IKvmExtender))
                        {
                            var otherEx = (IKvmExtender)prop.GetValue(extender);
                            if (otherEx != null)
                            {
                                serializeExtender.Settings.Add(prop.Name, otherEx.Name);
                            }
                            else
                            {
                                serializeExtender.Settings.Add(prop.Name, null);
                            }
                        }
                        else
                        {
                            serializeExtender.Settings.Add(prop.Name, prop.GetValue(extender));
                        }
                    }
                    else if (prop.CanWrite == false || prop.GetSetMethod(true) == null || prop.GetSetMethod(true).IsPublic == false)
                    {
                        if (typeof(List<UInt64>).IsAssignableFrom(prop.PropertyType))
                        {
                            serializeExtender.Info.Add(prop.Name, prop.GetValue(extender));
                        }
                        else if (prop.PropertyType == typeof(IKvmExtender))
                        {
                            var otherEx = (IKvmExtender)prop.GetValue(extender);
                            if (otherEx != null)
                            {
                                serializeExtender.Info.Add(prop.Name, otherEx.Name);
                            }
                            else
                            {
                                serializeExtender.Info.Add(prop.Name, null);
                            }
                        }
                        else
                        {
                            serializeExtender.Info.Add(prop.Name, prop.GetValue(extender));
                        }
                    }
                    
                }

                return serializeExtender;
            }
            catch (Exception e)
            {
                // Any exception thrown while reading a property, for example an indexer read with
                // no arguments, ends the whole conversion. Only the message is logged, and null is
                // returned, which callers must handle.
                Logger.Error("Error while getting");
                Logger.Error(e.Message);
                return null;
            }

        }
    }
}
