/*
 * Exposes update endpoints under the Update route. Callers can upload update files to a device by
 * id, upload and activate in one call, activate an update already sent, or query status for
 * several extender ids. Uploads bind FileUploadApi from multipart form data. The constructor gives
 * the web host environment to the scoped service before any action runs.
 */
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
			IActionResult result = _updateService.SendUpdate(files, id, getUserOfRequest());
			return result;
		}

		[HttpPost("sendandactivate")]
		public IActionResult SendAndActivate([FromQuery] string id, [FromForm] FileUploadApi files)
		{
			IActionResult result = _updateService.SendAndActivateUpdate(files, id, getUserOfRequest());
			return result;
		}

		[HttpPost("activate")]
		public IActionResult Activate([FromQuery] string id)
		{
			IActionResult result = _updateService.ActivateUpdate(id, getUserOfRequest());
			return result;
		}

		/// <summary>
		/// Repeated query keys such as extenderIds=1&amp;extenderIds=2 bind into this array.
		/// </summary>
		[HttpGet("status")]
		public IActionResult Status([FromQuery] string[] extenderIds)
		{
			IActionResult result = _updateService.Status(extenderIds);
			return result;
		}
	}
}
