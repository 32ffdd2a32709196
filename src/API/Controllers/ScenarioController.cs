/*
 * Exposes scenario endpoints under the Scenario route to authenticated callers and forwards each
 * one to the scoped IScenarioService, returning its result unchanged. The constructor gives the
 * injected AutoMapper instance to the service before any action runs. Listing and saving are tied
 * to the caller's numeric user id from the token; apply and delete use only the scenario id.
 */
using API.Interfaces;
using API.Models;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Security.Claims;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class ScenarioController : KVMControllerBase
	{
		private readonly IScenarioService _scenarioService;

		public ScenarioController(IScenarioService scenarioService, IMapper mapper)
		{
			_scenarioService = scenarioService;
			// IScenarioService is registered as scoped, so the mapper set here is on the same
			// instance this request's action calls.
			_scenarioService.Mapper = mapper;
		}

		[HttpGet]
		public IActionResult Get()
		{
			IActionResult result = _scenarioService.GetAllScenarios(GetRequestSenderUserID());
			return result;
		}

		[HttpPost("saveactual")]
		public IActionResult SaveActual([FromQuery] string name)
		{
			IActionResult result = _scenarioService.SaveActualScenario(name, GetRequestSenderUserID());
			return result;
		}

		[HttpPost("savesub")]
		public IActionResult SaveSub([FromBody] JsonScenario jsonScenario)
		{
			IActionResult result = _scenarioService.SaveSubScenario(jsonScenario, GetRequestSenderUserID());
			return result;
		}

		[HttpPost("apply")]
		public IActionResult Apply([FromQuery] string id)
		{
			IActionResult result = _scenarioService.ApplyScenario(id);
			return result;
		}

		[HttpDelete("delete")]
		public IActionResult Delete([FromQuery] string id)
		{
			IActionResult result = _scenarioService.DeleteScenario(id);
			return result;
		}

		private long GetRequestSenderUserID()
		{
			// Convert.ToInt64 returns 0 for a null string, so a token with no name-identifier
			// claim gives user id 0 instead of throwing. A non-numeric claim value throws
			// FormatException.
			return Convert.ToInt64(User.FindFirst(ClaimTypes.NameIdentifier)?.Value);
		}
	}
}
