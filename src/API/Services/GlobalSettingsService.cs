/*
 * Reads and writes the program-wide GlobalSettings.Current through the GlobalSettingsAPI model.
 * Values are copied between the two by matching property names with reflection, and changes are
 * persisted with GlobalSettings.Save. The class also lists the addresses UDPWraper reports,
 * reloads the virtual machines and runs the switch test.
 */
using API.Interfaces;
using API.Models;
using KVM.Protocol;
using KVM.Protocol.Classes;
using log4net;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

namespace API.Services
{
    public class GlobalSettingsService : IGlobalSettingsService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public IActionResult GetInterfaces()
        {
            try
            {
                // Each address is added in its text form, so the response is a plain array of
                // strings.
                var s = new List<string>();
                var ipadr = UDPWraper.GetAddressList();
                foreach (IPAddress ip in ipadr)
                {
                    s.Add(ip.ToString());
                }

                return new OkObjectResult(s);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }
        }

        public IActionResult GetSettings()
        {
            try
            {
                var settings = new GlobalSettingsAPI();

                // Every public property of GlobalSettingsAPI must exist on GlobalSettings under
                // the same name with a compatible type. Otherwise GetProperty returns null or
                // SetValue throws, and the whole call answers 500.
                var propertyList = typeof(GlobalSettingsAPI).GetProperties();

                foreach (PropertyInfo prop in propertyList)
                {
                    var settingProp = GlobalSettings.Current.GetType().GetProperty(prop.Name);
                    var settingsValue = settingProp.GetValue(GlobalSettings.Current);

                    var propertyVal = settings.GetType().GetProperty(prop.Name);
                    propertyVal.SetValue(settings, settingsValue);
                }

                return new OkObjectResult(settings);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }
        }

        public IActionResult SetSettings(GlobalSettingsAPI newSettings, string username)
        {
            try
            {
                var infoMessage = "";

                // Properties left null in the request are dropped, so a client can send only the
                // settings it wants changed and the rest keep their values. Non-nullable
                // value-type properties never box to null, so they are always written.
                var propertyList = typeof(GlobalSettingsAPI).GetProperties()
                    .Select(x => new PropertyNameValue { Name = x.Name, Value = x.GetValue(newSettings) })
                    .Where(x => x.Value != null).ToList();

                var newNetworkAddress = propertyList.Where(x => x.Name == "NetworkInterfaceName").FirstOrDefault();

                // The client sends NetworkInterfaceName as an IP address, and it is replaced by
                // the interface id UDPWraper maps that address to. A value IPAddress.Parse rejects
                // throws here, before any setting is assigned.
                if (newNetworkAddress != null && newNetworkAddress.Value != string.Empty)
                {
                    var intName = UDPWraper.GetInterfaceIDFromIP(IPAddress.Parse($"{newNetworkAddress.Value}"));
                    if (newNetworkAddress.Value != intName)
                    {
                        // Used only in the debug log line below, to record the
                        // address-to-interface conversion.
                        infoMessage = $"and network from {newNetworkAddress.Value} to {intName} ";
                    }

                    newNetworkAddress.Value = intName;
                }

                // Settings are assigned one at a time; an exception partway leaves the earlier
                // properties changed in memory but not saved.
                foreach (var prop in propertyList)
                {
                    var settingProp = GlobalSettings.Current.GetType().GetProperty(prop.Name);
                    settingProp.SetValue(GlobalSettings.Current, prop.Value);
                }

                // Reached only after every assignment succeeded.
                GlobalSettings.Save();

                _logger.Debug($"User: {username}, changed the Global Settings {infoMessage}");
                return new OkResult();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return new StatusCodeResult(500);
            }
        }

        /// <summary>
        /// Has no try/catch, so an exception from CreateVMs is neither logged here nor turned into
        /// a result by this method.
        /// </summary>
        public IActionResult ReloadVmFile()
        {
            VirtualMachineManager.CreateVMs();
            return new OkResult();
        }

        public IActionResult SwitchTest()
        {
            string result = SwitchTester.StartSwitchTest();
            // Wraps the tester's text so the body is an object with a message field rather than a
            // bare string.
            var resultObj = new { message = result };
            return new OkObjectResult(resultObj);
        }
    }
}
