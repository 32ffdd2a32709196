/*
 * Imports a database from an uploaded multipart form file and exports the current database, both
 * through the injected service. The requesting user's name is passed along with each call.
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
using log4net;
using System.Reflection;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class ImportExportController : KVMControllerBase
	{
		private readonly IImportExportService _importExportService;
		private readonly IWebSocketService _webSocketService;
		/// <summary>
		/// Static log4net logger named after this controller's type, resolved once per process.
		/// </summary>
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public ImportExportController(IImportExportService importExportService, IWebSocketService webSocketService)
		{
			_importExportService = importExportService;
			_webSocketService = webSocketService;
		}

		[HttpPost("importdatabase")]
		public IActionResult ImportDatabase([FromForm] FileUploadApi fileUpload)
		{
			IActionResult actionResult = _importExportService.ImportDatabase(fileUpload, getUserOfRequest());

			// Clients are told of the import as soon as the service returns, regardless of the
			// result it produced.
			_webSocketService.InformClients(new DatabaseImported());

			return actionResult;
		}

		[HttpGet("exportdatabase")]
		public IActionResult ExportDatabase()
		{
			IActionResult actionResult = _importExportService.ExportDatabase(getUserOfRequest());
			return actionResult;
		}
	}
}
