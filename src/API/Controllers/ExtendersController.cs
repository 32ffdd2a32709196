/*
 * Exposes authenticated HTTP endpoints for querying and managing extenders, multihead groups and
 * related configuration. Each action passes its inputs straight to the injected extender service
 * and returns that service's IActionResult unchanged. Mutating actions also pass the requesting
 * user's name, which getUserOfRequest in the base class resolves, so the service can attribute the
 * change. Only the settings change pushes a WebSocket notification, and it does so after the
 * service call returns, whatever result that call produced. The user-scoped query reads the
 * numeric user id from the NameIdentifier claim itself.
 */
using System;
using System.Collections.Generic;
using API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq.Expressions;
using API.Interfaces;
using API.Models.Groups;
using API.Models;
using API.Services.Payload;
using Database.Model;
using Database;
using System.Text.Json;

namespace API.Controllers
{
	/// <summary>
	/// Every action requires an authenticated caller, but no roles are demanded at any level.
	/// </summary>
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class ExtendersController : KVMControllerBase
	{
		private readonly IExtenderService _extenderService;
		/// <summary>
		/// Used only by ChangeSettings, to notify connected clients.
		/// </summary>
		private readonly IWebSocketService _webSocketService;

		public ExtendersController(IExtenderService extenderService, IWebSocketService webSocketService)
		{
			_extenderService = extenderService;
			_webSocketService = webSocketService;
		}

		[HttpGet]
		public IActionResult Get()
		{
			IActionResult actionResult = _extenderService.GetAllExtenders();
			return actionResult;
		}

		[HttpGet("getextendersforuser")]
		public IActionResult GetExtendersForUser()
		{
			// The claim may be absent, giving null, which Convert.ToInt64 turns into 0; a
			// non-numeric value throws FormatException instead. For example, "17" yields user 17.
			var userID = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
			long intUserID = Convert.ToInt64(userID);
			IActionResult actionResult = _extenderService.GetExtendersForUser(intUserID);
			return actionResult;
		}

		[HttpGet("getExtenderInfo")]
		public IActionResult GetExtenderInfo([FromQuery] string id)
		{
			IActionResult actionResult = _extenderService.GetExtenderInfo(id);
			return actionResult;
		}

		[HttpGet("getIpForExtenders")]
		public IActionResult GetIpForExtenders()
		{
			IActionResult actionResult = _extenderService.GetIpForExtenders();
			return actionResult;
		}

		/// <summary>
		/// Overloads the GetExtenderInfo name but has its own route, taking the id from the query
		/// and the wanted property names as a JSON array body.
		/// </summary>
		[HttpPost("getExtenderProperties")]
		public IActionResult GetExtenderInfo([FromQuery] string id, [FromBody] List<string> propertyNames)
		{
			IActionResult actionResult = _extenderService.GetExtenderProperties(id, propertyNames);
			return actionResult;
		}

		[HttpPost("changesettings")]
		public IActionResult ChangeSettings([FromQuery] string id, [FromBody] JsonElement settings)
		{
			// The broadcast below is sent even when this result reports a failure, and it sets
			// only ExtenderId on the payload.
			IActionResult actionResult = _extenderService.ChangeExtenderSettings(id, settings, getUserOfRequest());

			_webSocketService.InformClients(new ExtenderSettings
			{
				ExtenderId = id
			});

			return actionResult;
		}

		[HttpGet("getmultiheadgroups")]
		public IActionResult GetMultiheadGroups()
		{
			IActionResult actionResult = _extenderService.GetMultiheadGroups();
			return actionResult;
		}

		[HttpPost("addmultiheadgroup")]
		public IActionResult AddMultiheadGroup([FromBody] JsonMultiheadGroup multiheadGroup)
		{
			IActionResult actionResult = _extenderService.AddMultiheadGroup(multiheadGroup, getUserOfRequest());
			return actionResult;
		}

		[HttpPost("removemultiheadgroup")]
		public IActionResult RemoveMultiheadgroup([FromQuery] string id)
		{
			IActionResult actionResult = _extenderService.RemoveMultiheadGroup(id, getUserOfRequest());
			return actionResult;
		}

		[HttpPost("startBlinking")]
		public IActionResult StartBlinkingExtenders([FromBody] ExtenderListJson extenderList)
		{
			IActionResult actionResult = _extenderService.StartBlinkExtenders(extenderList.ExtenderIDs);
			return actionResult;
		}

		[HttpPost("stopBlinking")]
		public IActionResult StopBlinkingExtenders([FromBody] ExtenderListJson extenderList)
		{
			IActionResult actionResult = _extenderService.StopBlinkExtenders(extenderList.ExtenderIDs);
			return actionResult;
		}

		[HttpPost("rebootExtenders")]
		public IActionResult RebootExtenders([FromBody] ExtenderListJson extenderList)
		{
			IActionResult actionResult = _extenderService.RebootExtenders(extenderList.ExtenderIDs, getUserOfRequest());
			return actionResult;
		}

		/// <summary>
		/// The id binds from the query string as an unsigned 64-bit value, unlike the string ids
		/// the other extender actions take.
		/// </summary>
		[HttpPost("deleteById")]
		public IActionResult DeleteById([FromQuery] UInt64 id)
		{
			IActionResult actionResult = _extenderService.DeleteById(id, getUserOfRequest());
			return actionResult;
		}

		/// <summary>
		/// This read-only lookup and the two below are mapped to POST, with any input carried only
		/// in the query string.
		/// </summary>
		[HttpPost("getDataBaseNameById")]
		public IActionResult GetDataBaseNameById([FromQuery] UInt64 id)
		{
			IActionResult actionResult = _extenderService.GetDataBaseName(id);
			return actionResult;
		}

		[HttpPost("getMCGroups")]
		public IActionResult getMCGroups()
		{
			IActionResult actionResult = _extenderService.GetMCGroup();
			return actionResult;
		}

		[HttpPost("getMSGConfigs")]
		public IActionResult GetMgsConfigs()
		{
			IActionResult actionResult = _extenderService.GetMgsConfigs();
			return actionResult;
		}
	}
}
