/*
 * Forwards a GET on its route to the injected response service and returns its result; no
 * [Authorize] attribute applies.
 */
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class ResponseController : ControllerBase
    {
		IResponseService _responseService;

		public ResponseController(IResponseService responseService)
		{		
			_responseService = responseService;
		}

		[HttpGet]
		public IActionResult Get()
		{
			IActionResult result = _responseService.Get();
			return result;
		}
	}
}
