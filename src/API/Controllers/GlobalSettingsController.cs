/*
 * Reads and writes the global settings through the injected service and triggers interface
 * listing, VM file reload and a switch test. Each action returns the service's result unchanged.
 */
using API.Interfaces;
using API.Models;
using API.Services;
using API.Services.Payload;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Sockets;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class GlobalSettingsController : KVMControllerBase
	{
		IGlobalSettingsService _globalSettingsService;
		IWebSocketService _webSocketService;

		public GlobalSettingsController(IGlobalSettingsService globalSettingsService, IWebSocketService webSocketService)
		{
			_globalSettingsService = globalSettingsService;
			_webSocketService = webSocketService;
		}

		[HttpGet]
		public IActionResult GetSettings()
		{
			IActionResult result = _globalSettingsService.GetSettings();
			return result;
		}

		[HttpPost]
		public IActionResult SetSettings([FromBody] GlobalSettingsAPI newSettings)
		{
			// Passes the user name so the service can attribute the change. The broadcast that
			// follows goes out after the service returns, whatever its result, and sets no payload
			// properties.
			IActionResult result = _globalSettingsService.SetSettings(newSettings, getUserOfRequest());

			//Information to client About new Setting in the global Settings
			_webSocketService.InformClients(new GlobalSettings());

			return result;
		}

		[HttpGet("interfaces")]
		public IActionResult GetInterfaces()
		{
			IActionResult result = _globalSettingsService.GetInterfaces();
			return result;
		}

		/// <summary>
		/// Both this action and switchTest are POSTs with no input, so the service does all the
		/// work.
		/// </summary>
		[HttpPost("reloadVmFile")]
		public IActionResult ReloadVmFile()
		{
			IActionResult result = _globalSettingsService.ReloadVmFile();
			return result;
		}

		[HttpPost("switchTest")]
		public IActionResult SwitchTest()
		{
			IActionResult result = _globalSettingsService.SwitchTest();
			return result;
		}

	}
}
