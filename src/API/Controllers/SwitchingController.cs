/*
 * Exposes switching operations under the Switching route: connecting and disconnecting extenders,
 * Mgs configurations, scalable configurations, and links between gateways and virtual machines.
 * Each action forwards to the scoped ISwitchingService and returns its result unchanged. Every
 * POST action also passes the caller's name from the inherited getUserOfRequest. The GET actions
 * pass no name. The constructor sets the service's Controller to this controller, so the service
 * holds a reference to the controller handling the current request.
 */
using API.Interfaces;
using API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Collections.Generic;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class SwitchingController : KVMControllerBase
	{
		private readonly ISwitchingService _switchingService;

		public SwitchingController(ISwitchingService switchingService)
		{
			_switchingService = switchingService;
			// This back reference only lasts for the request's scope, because both the controller
			// and the scoped service are created per request.
			_switchingService.Controller = this;
		}

		[HttpPost("connections")]
		public IActionResult Connections([FromBody] ConnectionsJson connections)
		{
			IActionResult result = _switchingService.Connections(connections, getUserOfRequest());
			return result;
		}

		[HttpPost("connectionscrossover")]
		public IActionResult ConnectionsCrossover([FromBody] ConnectionsJson connections)
		{
			IActionResult result = _switchingService.ConnectionsCrossover(connections, getUserOfRequest());
			return result;
		}

		[HttpPost("disconnect")]
		public IActionResult Disconnect([FromBody] ConnectionsJson connections)
		{
			IActionResult result = _switchingService.Disconnect(connections, getUserOfRequest());
			return result;
		}

		[HttpPost("disconnectallvirtualmonitors")]
		public IActionResult DisconnectAllVirtualMonitors([FromQuery] string id)
		{
			IActionResult result = _switchingService.DisconnectAllVirtualMonitors(id, getUserOfRequest());
			return result;
		}

		[HttpPost("mgs")]
		public IActionResult Mgs([FromQuery] string id, [FromQuery] string name, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] List<MgsVirtualMonitor> monitorList)
		{
			// The empty-body setting lets the request omit the monitor list, and monitorList then
			// reaches the service as null. A missing name becomes an empty string, but a missing
			// id stays null.
			IActionResult result = _switchingService.Mgs(id, name ?? string.Empty, monitorList, getUserOfRequest());
			return result;
		}

		[HttpGet("getmgsconfig")]
		public IActionResult GetMgsConfig()
		{
			IActionResult result = _switchingService.GetMgsConfig();
			return result;
		}

		[HttpPost("deletemgsconfig")]
		public IActionResult DeleteMgsConfig([FromQuery] string id)
		{
			IActionResult result = _switchingService.DeleteMgsConfig(id, getUserOfRequest());
			return result;
		}

		[HttpGet("getscalableconfigs")]
		public IActionResult GetScalableConfigs([FromQuery] string id)
		{
			IActionResult result = _switchingService.GetScalableConfigsForExtender(id);
			return result;
		}

		[HttpPost("renamescalableconfig")]
		public IActionResult RenameScalableConfig([FromBody] ScalableConfigurationJson configuration)
		{
			IActionResult result = _switchingService.RenameScalableConfiguration(configuration, getUserOfRequest());
			return result;
		}

		/// <summary>
		/// A missing index binds as 0. A non-numeric index fails binding, and [ApiController]
		/// answers 400 before the service is called.
		/// </summary>
		[HttpPost("applyscalableconfig")]
		public IActionResult ApplyScalableConfig([FromQuery] string id, [FromQuery] int index)
		{
			IActionResult result = _switchingService.ApplyScalableConfiguration(id, index, getUserOfRequest());
			return result;
		}

		[HttpGet("virtualmachines")]
		public IActionResult GetVirtualMachines()
		{
			IActionResult result = _switchingService.GetVirtualMachines();
			return result;
		}

		[HttpGet("freevirtualmachines")]
		public IActionResult GetFreeVirtualMachines()
		{
			IActionResult result = _switchingService.GetFreeVirtualMachines();
			return result;
		}

		[HttpPost("connectgwtovm")]
		public IActionResult ConnectGwToVm([FromQuery] string id, [FromQuery] string vmName)
		{
			IActionResult result = _switchingService.ConnectGwToVirtualMachine(id, vmName, getUserOfRequest());
			return result;
		}

		/// <summary>
		/// Only the virtual machine name identifies the link to remove. No extender id is taken.
		/// </summary>
		[HttpPost("disconnectgwfromvm")]
		public IActionResult DisconnectGwFromVm([FromQuery] string vmName)
		{
			IActionResult result = _switchingService.DisconnectGwAndVirtualMachine(vmName, getUserOfRequest());
			return result;
		}
	}
}
