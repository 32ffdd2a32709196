/*
 * Exposes user endpoints under the Users route and forwards most of them to the scoped
 * IUserService unchanged. Authenticate is the only action open to anonymous callers. It turns a
 * null service response into a 400 with a fixed message and otherwise returns 200 with the
 * response. The constructor gives the injected AutoMapper instance to the service before any
 * action runs.
 */
using API.Interfaces;
using API.Models;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
	[Authorize]
	[Route("[controller]")]
	[ApiController]
	public class UsersController : KVMControllerBase
	{
		private readonly IUserService _userService;

		public UsersController(IUserService userService, IMapper mapper)
		{
			_userService = userService;
			_userService.Mapper = mapper;
		}

		[AllowAnonymous]
		[HttpPost("authenticate")]
		public IActionResult Authenticate([FromBody] AuthenticateRequest model)
		{
			AuthenticateResponse response = _userService.Authenticate(model);
			// Every null result gets the same message, so the caller can't tell which of the two
			// fields was wrong.
			if (response == null)
			{
				return BadRequest(new { message = "Username or password is incorrect" });
			}
			return Ok(response);
		}

		[HttpPost("addrole")]
		public IActionResult AddRole([FromBody] JsonUserRole jsonUserRole)
		{
			IActionResult result = _userService.AddRole(jsonUserRole);
			return result;
		}

		[HttpGet("roles")]
		public IActionResult GetRoles()
		{
			IActionResult result = _userService.GetRoles();
			return result;
		}

		[HttpPost("debug")]
		public IActionResult Debug()
		{
			IActionResult result = _userService.Debug();
			return result;
		}

		[HttpPost("addextenders")]
		public IActionResult AddExtenders([FromBody] JsonUser jsonUser)
		{
			IActionResult result = _userService.AddExtenders(jsonUser);
			return result;
		}

		[HttpPost("addfavextenders")]
		public IActionResult AddFavExtenders([FromBody] JsonUser jsonUser)
		{
			IActionResult result = _userService.AddFavExtenders(jsonUser);
			return result;
		}

		/// <summary>
		/// The id arrives as a raw query string and goes to the service without being parsed.
		/// </summary>
		[HttpDelete("removeuser")]
		public IActionResult RemoveUser([FromQuery] string id)
		{
			IActionResult result = _userService.RemoveUser(id);
			return result;
		}

		[HttpGet("sessions")]
		public IActionResult GetSessions()
		{
			IActionResult result = _userService.GetSessions();
			return result;
		}
	}
}
