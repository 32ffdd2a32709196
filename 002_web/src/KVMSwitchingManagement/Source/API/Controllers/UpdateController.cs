using API.Helpers;
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class UpdateController : KVMControllerBase
	{
		private readonly IUpdateService _updateService;

		public UpdateController(IUpdateService updateService, IWebHostEnvironment webHostEnvironment)
		{
			_updateService = updateService;
			_updateService.WebHostEnvironment = webHostEnvironment;
		}

		[HttpPost("sendupdate")]
		public IActionResult SendUpdate([FromQuery] string id, [FromForm] FileUploadApi files)
		{
			return _updateService.SendUpdate(files, id, getUserOfRequest());
		}

		[HttpPost("sendandactivate")]
		public IActionResult SendAndActivate([FromQuery] string id, [FromForm] FileUploadApi files)
		{
			return _updateService.SendAndActivateUpdate(files, id, getUserOfRequest());
		}

		[HttpPost("activate")]
		public IActionResult Activate([FromQuery] string id)
		{
			return _updateService.ActivateUpdate(id, getUserOfRequest());
		}

		[HttpGet("status")]
		public IActionResult Status([FromQuery] string[] extenderIds)
		{
			return _updateService.Status(extenderIds);
		}
	}
}
