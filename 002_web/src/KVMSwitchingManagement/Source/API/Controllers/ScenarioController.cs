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
			_scenarioService.Mapper = mapper;
		}

		[HttpGet]
		public IActionResult Get()
		{
			return _scenarioService.GetAllScenarios(GetRequestSenderUserID());
		}

		[HttpPost("saveactual")]
		public IActionResult SaveActual([FromQuery] string name)
		{
			return _scenarioService.SaveActualScenario(name, GetRequestSenderUserID());
		}

		[HttpPost("savesub")]
		public IActionResult SaveSub([FromBody] JsonScenario jsonScenario)
		{
			return _scenarioService.SaveSubScenario(jsonScenario, GetRequestSenderUserID());
		}

		[HttpPost("apply")]
		public IActionResult Apply([FromQuery] string id)
		{
			return _scenarioService.ApplyScenario(id);
		}

		[HttpDelete("delete")]
		public IActionResult Delete([FromQuery] string id)
		{
			return _scenarioService.DeleteScenario(id);
		}

		private long GetRequestSenderUserID()
		{
			return Convert.ToInt64(User.FindFirst(ClaimTypes.NameIdentifier)?.Value);
		}
	}
}
