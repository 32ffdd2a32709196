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
			if (response == null)
			{
				return BadRequest(new { message = "Username or password is incorrect" });
			}
			return Ok(response);
		}

		[HttpPost("addrole")]
		public IActionResult AddRole([FromBody] JsonUserRole jsonUserRole)
		{
			return _userService.AddRole(jsonUserRole);
		}

		[HttpGet("roles")]
		public IActionResult GetRoles()
		{
			return _userService.GetRoles();
		}

		[HttpPost("debug")]
		public IActionResult Debug()
		{
			return _userService.Debug();
		}

		[HttpPost("addextenders")]
		public IActionResult AddExtenders([FromBody] JsonUser jsonUser)
		{
			return _userService.AddExtenders(jsonUser);
		}

		[HttpPost("addfavextenders")]
		public IActionResult AddFavExtenders([FromBody] JsonUser jsonUser)
		{
			return _userService.AddFavExtenders(jsonUser);
		}

		[HttpDelete("removeuser")]
		public IActionResult RemoveUser([FromQuery] string id)
		{
			return _userService.RemoveUser(id);
		}

		[HttpGet("sessions")]
		public IActionResult GetSessions()
		{
			return _userService.GetSessions();
		}
	}
}
