/*
 * Exposes two GET endpoints under the controller's route: the root returns whatever version result
 * the injected IApiService produces, and systemVersion returns Program.GetOSVersionString as plain
 * content.
 */
using API.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class ApiController : ControllerBase
    {
        private readonly IApiService _apiService;

        public ApiController(IApiService apiService)
        {
            _apiService = apiService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            IActionResult result = _apiService.GetVersion();
            return result;
        }

        [HttpGet("systemVersion")]
        public IActionResult GetSystemVersion()
        {
            return Content(Program.GetOSVersionString());
        }
    }
}
