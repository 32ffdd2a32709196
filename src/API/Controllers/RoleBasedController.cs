/*
 * Manages groups and users for role-based access through the injected role-based service: group
 * create, edit and remove, user and extender membership, and user CRUD. Every action demands
 * UniversalAdmin, and user and user-membership actions also admit GroupAdmin. Changes are
 * broadcast through the WebSocket service, with ids turned into strings. Two pieces of state are
 * set on the service before use: the mapper in the constructor, and the caller's numeric id before
 * creating or listing users. The account named admin can't lose the UniversalAdmin role and can't
 * be deleted.
 */
using API.Models.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using API.Interfaces.RoleBased;
using API.Models;
using API.Models.Groups;
using API.Services;
using AutoMapper;
using API.Interfaces;
using API.Services.Payload;
using log4net;
using System.Security.Claims;

namespace API.Controllers
{
	/// <summary>
	/// There is no class-level [Authorize]; each action sets its own roles, and getUserOfRequest
	/// comes from KVMController.
	/// </summary>
	[Route("[controller]")]
	[ApiController]
	public class RoleBasedController : KVMController
	{
		IRoleBasedService _roleBasedService;
		IWebSocketService _webSocketService;

		public RoleBasedController(IRoleBasedService roleBasedService, IMapper mapper, IWebSocketService webSocketService)
		{
			_roleBasedService = roleBasedService;
			// The mapper is stored on the service rather than passed on each call, so it must be
			// set here before any action uses the service.
			_roleBasedService.Mapper = mapper;
			_webSocketService = webSocketService;
		}

		[Authorize(Roles = "UniversalAdmin")]
		[HttpPost("creategroup")]
		public IActionResult CreateGroup([FromBody] NewGroup newGroup)
		{
			Group group = _roleBasedService.CreateGroup(newGroup.Name, newGroup.ViewOnly, getUserOfRequest());
			// A null group means the name is already taken; the request gets 409 Conflict and no
			// broadcast is sent.
			if (group == null)
			{
				return new ConflictObjectResult($"Group is already exist: {newGroup.Name}");
			}

			_webSocketService.InformClients(new GroupCreate
			{
				GroupId = group.Id.ToString()
			});

			return new OkObjectResult(group);
		}

		[Authorize(Roles = "UniversalAdmin")]
		[HttpPost("editGroup")]
		public IActionResult EditGroup([FromQuery] long id, string newName)
		{
			// Nothing returned by the service is inspected, so OK and the broadcast follow
			// unconditionally.
			_roleBasedService.EditGroup(id, newName, getUserOfRequest());

			_webSocketService.InformClients(new GroupEdit
			{
				GroupId = id.ToString()
			});

			return new OkResult();
		}

		[Authorize(Roles = "UniversalAdmin")]
		[HttpPost("editGroupAccess")]
		public IActionResult EditGroupAccess([FromQuery] long id, bool newAccess)
		{
			_roleBasedService.EditGroupAccess(id, newAccess, getUserOfRequest());

			_webSocketService.InformClients(new GroupEdit
			{
				GroupId = id.ToString()
			});

			return new OkResult();
		}

		[Authorize(Roles = "UniversalAdmin")]
		[HttpDelete("removegroupbyid")]
		public IActionResult RemoveGroup([FromQuery] long id)
		{
			// RemoveGroup reports whether a group was removed. Clients are told only in that case;
			// otherwise the request gets 404 with a message.
			if (_roleBasedService.RemoveGroup(id, getUserOfRequest()))
			{
				_webSocketService.InformClients(new GroupRemove
				{
					GroupId = id.ToString()
				});

				return new OkResult();
			}
			else
			{
				return new NotFoundObjectResult("group was not found");
			}
		}

		[Authorize(Roles = "UniversalAdmin")]
		[HttpGet("getgroups")]
		public IActionResult GetGroups()
		{
			List<API.Models.Groups.Group> groups = _roleBasedService.GetGroups();
			return new OkObjectResult(groups);
		}

		[Authorize(Roles = "UniversalAdmin")]
		[HttpGet("getgroupbyid")]
		public IActionResult GetGroupByID([FromQuery] long id)
		{
			Group group = _roleBasedService.GetGroupByID(id);
			if (group == null)
			{
				return NotFound();
			}
			else
			{
				return new OkObjectResult(group);
			}
		}

		[Authorize(Roles = "UniversalAdmin,GroupAdmin")]
		[HttpPost("assignuserstogroup")]
		public IActionResult AssignUsersToGroup([FromBody] UsersToGroup usersToGroup)
		{
			_roleBasedService.AssignUsersToGroup(usersToGroup.UserIDs, usersToGroup.GroupID, getUserOfRequest());
			
			// Ids are converted to strings for the payload. For example, user ids [3, 7] in group
			// 2 become ["3","7"] and "2".
			_webSocketService.InformClients(new GroupAssignUsers
			{
				UserIds = usersToGroup.UserIDs.ConvertAll(x => x.ToString()),
				GroupId = usersToGroup.GroupID.ToString()
			});

			return new OkResult();
		}

		[Authorize(Roles = "UniversalAdmin,GroupAdmin")]
		[HttpDelete("removeusersfromgroup")]
		public IActionResult RemoveUsersFromGroup([FromBody] UsersToGroup usersToGroup)
		{
			_roleBasedService.RemoveUsersFromGroup(usersToGroup.UserIDs, usersToGroup.GroupID, getUserOfRequest());

			_webSocketService.InformClients(new GroupRemoveUsers
			{
				UserIds = usersToGroup.UserIDs.ConvertAll(x => x.ToString()),
				GroupId = usersToGroup.GroupID.ToString()
			});

			return new OkResult();
		}

		/// <summary>
		/// Unlike user membership, extender membership requires UniversalAdmin.
		/// </summary>
		[Authorize(Roles = "UniversalAdmin")]
		[HttpPost("assignextenderstogroup")]
		public IActionResult AssignExtendersToGroup([FromBody] ExtendersToGroup extendersToGroup)
		{
			_roleBasedService.AssignExtenderToGroup(extendersToGroup.ExtenderIDs, extendersToGroup.GroupID, getUserOfRequest());

			_webSocketService.InformClients(new GroupAssignExtenders
			{
				ExtenderIds = extendersToGroup.ExtenderIDs.ConvertAll(x => x.ToString()),
				GroupId = extendersToGroup.GroupID.ToString()
			});

			return new OkResult();
		}

		[Authorize(Roles = "UniversalAdmin")]
		[HttpDelete("removeextendersfromgroup")]
		public IActionResult RemoveExtendersFromGroup([FromBody] ExtendersToGroup extendersToDeleteFromGroup)
		{
			_roleBasedService.RemoveExtenderFromGroup(extendersToDeleteFromGroup.ExtenderIDs, extendersToDeleteFromGroup.GroupID, getUserOfRequest());

			_webSocketService.InformClients(new GroupRemoveExtenders
			{
				ExtenderIds = extendersToDeleteFromGroup.ExtenderIDs.ConvertAll(x => x.ToString()),
				GroupId = extendersToDeleteFromGroup.GroupID.ToString()
			});

			return new OkResult();
		}

		[Authorize(Roles = "UniversalAdmin,GroupAdmin")]
		[HttpPost("createuser")]
		public IActionResult CreateUser([FromBody] User user)
		{
			// The caller's numeric id is stored on the service before CreateUser runs; it is 0
			// when the claim is missing or not a number.
			_roleBasedService.RequestSenderUserID = GetRequestSenderUserID();
			User outputUser = _roleBasedService.CreateUser(user, getUserOfRequest());

			// A null user means the username already exists, which gives 409 Conflict.
			if(outputUser == null)
			{
				return new ConflictObjectResult($"User already exists: {user.Username}");
			}

			// The broadcast id is taken from the user in the request body, not from outputUser.
			_webSocketService.InformClients(new UserCreate
			{
				UserId = user.Id.ToString()
			});

			return new OkObjectResult(outputUser);
		}

		[Authorize(Roles = "UniversalAdmin,GroupAdmin")]
		[HttpPost("editUser")]
		public IActionResult EditUser([FromBody] User user)
		{	
			User storedUser = _roleBasedService.GetUserByID(user.Id);
			if (storedUser == null)
			{
				return NotFound();
			}
			// The check uses the stored username, not the one in the body. The admin account must
			// stay UniversalAdmin; otherwise 405 is returned before any edit is made.
			if(storedUser.Username == "admin" && user.Role != "UniversalAdmin")
			{
				return new ContentResult() { StatusCode = StatusCodes.Status405MethodNotAllowed, Content = "Not allowed to change role of: admin" };
			}

			_roleBasedService.EditUser(user, getUserOfRequest());

			_webSocketService.InformClients(new UserEdit
			{
				UserId = user.Id.ToString()
			});

			return new OkResult();
		}

		[Authorize(Roles = "UniversalAdmin,GroupAdmin")]
		[HttpGet("getusers")]
		public IActionResult GetUsers()
		{
			// The caller's id is stored on the service before listing users, as in CreateUser.
			_roleBasedService.RequestSenderUserID = GetRequestSenderUserID();
			List<User> users = _roleBasedService.GetUsers();
			return new OkObjectResult(users);
		}

		[Authorize(Roles = "UniversalAdmin,GroupAdmin")]
		[HttpGet("getuserbyid")]
		public IActionResult GetUserById([FromQuery] long id) 
		{
			User user = _roleBasedService.GetUserByID(id);
			if (user == null)
			{
				return NotFound();
			}
			else
			{
				return new OkObjectResult(user);
			}
		}

		[Authorize(Roles = "UniversalAdmin,GroupAdmin")]
		[HttpDelete("removeuserbyid")]
		public IActionResult RemoveUser([FromQuery] long id)
		{
			// The user is looked up first, so a missing id gives 404 and the admin account is
			// refused with 405 before removal is tried.
			User user = _roleBasedService.GetUserByID(id);

			if (user == null)
				return new NotFoundResult();

			if (user != null && user.Username == "admin")
			{
				return new ContentResult() { StatusCode = StatusCodes.Status405MethodNotAllowed, Content = "Not allowed to delete the following user: admin" };
			}

			// A false result from RemoveUser also yields 404, and no broadcast is sent.
			if (_roleBasedService.RemoveUser(id, getUserOfRequest()))
			{
				_webSocketService.InformClients(new UserRemove
				{
					UserId = id.ToString()
				});

				return new OkResult();
			}
			else
			{
				return new NotFoundResult();
			}
		}

		/// <summary>
		/// Reads the first NameIdentifier claim and parses it; TryParse leaves 0 on failure. For
		/// example, "42" gives 42, while a missing claim or "abc" gives 0.
		/// </summary>
		private long GetRequestSenderUserID()
		{
			string userIDString = ((ClaimsIdentity)this.User.Identity).Claims.Where(c => c.Type == System.Security.Claims.ClaimTypes.NameIdentifier).Select(c => c.Value).FirstOrDefault();
			long userID = 0;
			long.TryParse(userIDString, out userID);
			return userID;
		}
	}
}
