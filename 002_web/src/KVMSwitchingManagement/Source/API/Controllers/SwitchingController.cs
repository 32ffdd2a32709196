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
			_switchingService.Controller = this;
		}

		[HttpPost("connections")]
		public IActionResult Connections([FromBody] ConnectionsJson connections)
		{
			return _switchingService.Connections(connections, getUserOfRequest());
		}

		[HttpPost("connectionscrossover")]
		public IActionResult ConnectionsCrossover([FromBody] ConnectionsJson connections)
		{
			return _switchingService.ConnectionsCrossover(connections, getUserOfRequest());
		}

		[HttpPost("disconnect")]
		public IActionResult Disconnect([FromBody] ConnectionsJson connections)
		{
			return _switchingService.Disconnect(connections, getUserOfRequest());
		}

		[HttpPost("disconnectallvirtualmonitors")]
		public IActionResult DisconnectAllVirtualMonitors([FromQuery] string id)
		{
			return _switchingService.DisconnectAllVirtualMonitors(id, getUserOfRequest());
		}

		[HttpPost("mgs")]
		public IActionResult Mgs([FromQuery] string id, [FromQuery] string name, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] List<MgsVirtualMonitor> monitorList)
		{
			return _switchingService.Mgs(id, name ?? string.Empty, monitorList, getUserOfRequest());
		}

		[HttpGet("getmgsconfig")]
		public IActionResult GetMgsConfig()
		{
			return _switchingService.GetMgsConfig();
		}

		[HttpPost("deletemgsconfig")]
		public IActionResult DeleteMgsConfig([FromQuery] string id)
		{
			return _switchingService.DeleteMgsConfig(id, getUserOfRequest());
		}

		[HttpGet("getscalableconfigs")]
		public IActionResult GetScalableConfigs([FromQuery] string id)
		{
			return _switchingService.GetScalableConfigsForExtender(id);
		}

		[HttpPost("renamescalableconfig")]
		public IActionResult RenameScalableConfig([FromBody] ScalableConfigurationJson configuration)
		{
			return _switchingService.RenameScalableConfiguration(configuration, getUserOfRequest());
		}

		[HttpPost("applyscalableconfig")]
		public IActionResult ApplyScalableConfig([FromQuery] string id, [FromQuery] int index)
		{
			return _switchingService.ApplyScalableConfiguration(id, index, getUserOfRequest());
		}

		[HttpGet("virtualmachines")]
		public IActionResult GetVirtualMachines()
		{
			return _switchingService.GetVirtualMachines();
		}

		[HttpGet("freevirtualmachines")]
		public IActionResult GetFreeVirtualMachines()
		{
			return _switchingService.GetFreeVirtualMachines();
		}

		[HttpPost("connectgwtovm")]
		public IActionResult ConnectGwToVm([FromQuery] string id, [FromQuery] string vmName)
		{
			return _switchingService.ConnectGwToVirtualMachine(id, vmName, getUserOfRequest());
		}

		[HttpPost("disconnectgwfromvm")]
		public IActionResult DisconnectGwFromVm([FromQuery] string vmName)
		{
			return _switchingService.DisconnectGwAndVirtualMachine(vmName, getUserOfRequest());
		}
	}
}
