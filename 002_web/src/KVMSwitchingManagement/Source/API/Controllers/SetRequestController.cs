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

		[HttpPost]
		public IActionResult SetRequest()
		{
			return _setRequestService.SetRequest();
		}

		[HttpPost("destination")]
		public IActionResult SetRequestDestination([FromBody] SetRequest setRequest)
		{
			return _setRequestService.SetRequestDestination(setRequest);
		}

		[HttpPost("login")]
		public IActionResult SetRequestLogin([FromBody] SetRequest setRequest)
		{
			return _setRequestService.SetRequestLogin(setRequest);
		}

		[HttpPost("set_request_mgs_setup")]
		public IActionResult SetRequestMgsSetup([FromBody] SetRequest setRequest)
		{
			return _setRequestService.SetRequestMgsSetup(setRequest);
		}

		[HttpPost("set_request_mvc_setup")]
		public IActionResult SetRequestMvcSetup([FromBody] SetRequest setRequest)
		{
			return _setRequestService.SetRequestMvcSetup(setRequest);
		}

		[HttpPost("set_request_setting")]
		public IActionResult SetRequestSetting([FromBody] SetRequest setRequest)
		{
			return _setRequestService.SetRequestSetting(setRequest);
		}

		[HttpPost("set_request_sharelist")]
		public IActionResult SetRequestShareList([FromBody] SetRequest setRequest)
		{
			return _setRequestService.SetRequestShareList(setRequest);
		}
	}
}
