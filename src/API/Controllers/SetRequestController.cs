/*
 * Sends authenticated POST requests under the SetRequest route to ISetRequestService and returns
 * each result unchanged. One bare POST takes no body. Six sub-routes each bind a SetRequest from
 * the JSON body and pass it to the matching service method. The controller derives from
 * ControllerBase rather than KVMControllerBase and gives the service no caller identity.
 */
using API.Interfaces;
using API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class SetRequestController : ControllerBase
	{
		private readonly ISetRequestService _setRequestService;

		public SetRequestController(ISetRequestService setRequestService)
		{
			_setRequestService = setRequestService;
		}

		/// <summary>
		/// Unlike every other route here, this one takes no body, so the service gets no input from
		/// the caller.
		/// </summary>
		[HttpPost]
		public IActionResult SetRequest()
		{
			IActionResult result = _setRequestService.SetRequest();
			return result;
		}

		[HttpPost("destination")]
		public IActionResult SetRequestDestination([FromBody] SetRequest setRequest)
		{
			IActionResult result = _setRequestService.SetRequestDestination(setRequest);
			return result;
		}

		[HttpPost("login")]
		public IActionResult SetRequestLogin([FromBody] SetRequest setRequest)
		{
			IActionResult result = _setRequestService.SetRequestLogin(setRequest);
			return result;
		}

		/// <summary>
		/// From here on the routes use snake_case paths such as set_request_mgs_setup, and clients
		/// must match them exactly. Destination and login use single words.
		/// </summary>
		[HttpPost("set_request_mgs_setup")]
		public IActionResult SetRequestMgsSetup([FromBody] SetRequest setRequest)
		{
			IActionResult result = _setRequestService.SetRequestMgsSetup(setRequest);
			return result;
		}

		[HttpPost("set_request_mvc_setup")]
		public IActionResult SetRequestMvcSetup([FromBody] SetRequest setRequest)
		{
			IActionResult result = _setRequestService.SetRequestMvcSetup(setRequest);
			return result;
		}

		[HttpPost("set_request_setting")]
		public IActionResult SetRequestSetting([FromBody] SetRequest setRequest)
		{
			IActionResult result = _setRequestService.SetRequestSetting(setRequest);
			return result;
		}

		[HttpPost("set_request_sharelist")]
		public IActionResult SetRequestShareList([FromBody] SetRequest setRequest)
		{
			IActionResult result = _setRequestService.SetRequestShareList(setRequest);
			return result;
		}
	}
}
