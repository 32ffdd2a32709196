/*
 * Exposes authenticated GET endpoints that take ids, and for two of them a setup index, from the
 * query string. Each one forwards these to the injected get-request service and returns its
 * IActionResult unchanged.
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
	public class GetRequestController : ControllerBase
	{
		IGetRequestService _getRequestService;

		public GetRequestController(IGetRequestService getRequestService)
		{
			_getRequestService = getRequestService;
		}

		[HttpGet]
		public IActionResult GetRequest()
		{
			IActionResult result = _getRequestService.GetRequest();
			return result;
		}
		
		[HttpGet("status")]
		public IActionResult GetRequestStatus([FromQuery] ulong id)
		{
			IActionResult result = _getRequestService.GetRequestStatus(id);
			return result;
		}

		[HttpGet("destination")]
		public IActionResult GetRequestDestination([FromQuery] string id)
		{
			IActionResult result = _getRequestService.GetRequestDestination(id);
			return result;
		}

		/// <summary>
		/// The index binds as a byte, so values outside 0 to 255 fail binding, and the
		/// ApiController filter answers 400 before the service is called.
		/// </summary>
		[HttpGet("get_request_mvc_setup")]
		public IActionResult GetRequestMVCSetup([FromQuery] string id, [FromQuery] byte index)
		{
			IActionResult result = _getRequestService.GetRequestMVCSetup(id, index);
			return result;
		}

		/// <summary>
		/// Here the index is a uint, which allows a far wider range than the MVC setup index.
		/// </summary>
		[HttpGet("get_request_mgs_setup")]
		public IActionResult GetRequestMGSSetup([FromQuery] string id, [FromQuery] uint index)
		{
			IActionResult result = _getRequestService.GetRequestMGSSetup(id, index);
			return result;
		}

		[HttpGet("get_request_Setting")]
		public IActionResult GetRequestSetting([FromQuery] string id)
		{
			IActionResult result = _getRequestService.GetRequestSetting(id);
			return result;
		}

	}
}
