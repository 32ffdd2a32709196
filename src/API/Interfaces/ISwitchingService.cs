/*
 * Contract behind SwitchingController. Controller is a settable back reference that the controller
 * fills with itself when it is constructed. Methods that change state take the acting username;
 * queries take none. Extenders and Mgs configurations are named by string ids, scalable
 * configurations by an extender id plus an int index, and virtual machine links by the machine's
 * name.
 */
using API.Models;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace API.Interfaces
{
    public interface ISwitchingService
    {
        ControllerBase Controller { get; set; }
        IActionResult Connections(ConnectionsJson connections, string username);
        IActionResult ConnectionsCrossover(ConnectionsJson connections, string username);
        IActionResult DeleteMgsConfig(string mgsId, string username);
        IActionResult Disconnect(ConnectionsJson connections, string username);
        IActionResult GetMgsConfig();
        IActionResult Mgs(string mgsId, string name, List<MgsVirtualMonitor> monitorList, string username);
        IActionResult GetVirtualMachines();
        IActionResult GetFreeVirtualMachines();
        IActionResult ConnectGwToVirtualMachine(string extenderId, string virtualMachineName, string username);
        IActionResult DisconnectGwAndVirtualMachine(string virtualMachineName, string username);
        IActionResult GetScalableConfigsForExtender(string extenderId);
        IActionResult RenameScalableConfiguration(ScalableConfigurationJson configuration, string username);
        IActionResult ApplyScalableConfiguration(string extenderId, int index, string username);
        IActionResult DisconnectAllVirtualMonitors(string extenderID, string username);
    }
}
