/*
 * Forwards a GET on its route to the inform-request service and returns that service's result.
 * This controller has no [Authorize] attribute.
 */
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class InformRequestController : ControllerBase
    {
		IInformRequestService _informRequestService;

		public InformRequestController(IInformRequestService informRequestService)
		{
			_informRequestService = informRequestService; 
		}

		[HttpGet]
		public IActionResult Get()
		{
			IActionResult result = _informRequestService.Get();
			return result;
		}
	}
}
