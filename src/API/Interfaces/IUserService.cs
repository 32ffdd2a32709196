/*
 * Contract behind UsersController. Authenticate returns a plain AuthenticateResponse, and the
 * controller treats null as a failed login; the other methods return action results. GetById takes
 * an int and returns the runtime permission-system user, not the database User entity, whose id is
 * a ulong.
 */
using API.Models;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IUserService
    {
        IMapper Mapper { get; set; }
        AuthenticateResponse Authenticate(AuthenticateRequest userToAuthenticate);
        IActionResult AddExtenders(JsonUser jsonUser);
        IActionResult AddFavExtenders(JsonUser jsonUser);
        IActionResult AddRole(JsonUserRole jsonUserRole);
        IActionResult Debug();
        IActionResult GetRoles();
        IActionResult GetSessions();
        IActionResult RemoveUser(string id);
        /// <summary>
        /// The runtime user with that id; null when there is none.
        /// </summary>
        KVM.Protocol.PermissionSystem.User GetById(int id);
    }
}
