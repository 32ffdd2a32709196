/*
 * Authenticated endpoints for license handling, each passed straight to the license service. They
 * cover listing unlock data, unlocking with a key, uploading hardware license files as form data
 * and requesting hardware licenses.
 */
using API.Helpers;
using API.Services;
using Database;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq.Expressions;
using API.Interfaces;
using API.Models.Groups;
using API.Models;
using API.Services.Payload;
using Microsoft.AspNetCore.Hosting;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class LicenseController : ControllerBase
	{
		ILicenseService _licenseService;

		public LicenseController(ILicenseService licenseService)
		{
			_licenseService = licenseService;
		}

		[HttpGet("getlicensesUnlock")]
		public IActionResult GetLicensesUnlock()
		{

			IActionResult actionResult = _licenseService.GetLicensesUnlock();
			return actionResult;
		}

		/// <summary>
		/// No binding attribute is given; under ApiController, a complex-type parameter like this
		/// one is read from the JSON body.
		/// </summary>
		[HttpPost("unlocklicenseKey")]
		public IActionResult UnlockLicensesKey(LicensesKey licenseKeysAPI)
		{

			IActionResult actionResult = _licenseService.UnlockLicensesKey(licenseKeysAPI);
			return actionResult;
		}

		/// <summary>
		/// Bound from multipart form data rather than JSON.
		/// </summary>
		[HttpPost("uploadhwlicenses")]
		public IActionResult UploadHardwareLicenses([FromForm] FileUploadApi files)
		{

			IActionResult actionResult = _licenseService.UploadHardwareLicenses(files);
			return actionResult;
		}

		[HttpPost("hwlicensesrequest")]
		public IActionResult HWLicensesRequest(LicensesHwRequestObj licensesHwRequestObj)
		{

			IActionResult actionResult = _licenseService.HWLicensesRequest(licensesHwRequestObj);
			return actionResult;
		}
	}
}
