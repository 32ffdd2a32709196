/*
 * Contract for role-based management of groups and users: creating, editing, listing and removing
 * both kinds, and assigning or removing extenders and users in batches. Changes take the acting
 * username. Mapper and RequestSenderUserID are settable state on the instance. Group and user ids
 * are long and extender ids are ulong. The Remove methods report their result as a bool.
 */
using API.Models.Groups;
using API.Models.Users;
using AutoMapper;
using System.Collections.Generic;

namespace API.Interfaces.RoleBased
{
    public interface IRoleBasedService
    {
        IMapper Mapper { get; set; }
        long RequestSenderUserID { get; set; }
        Group CreateGroup(string name, bool viewOnly, string username);
        void EditGroup(long id, string newName, string username);
        void EditGroupAccess(long id, bool newAccess, string username);
        List<Group> GetGroups();
        Group GetGroupByID(long ID);
        bool RemoveGroup(long ID, string username);
        void AssignExtenderToGroup(List<ulong> extenderIDs, long groupID, string username);
        void RemoveExtenderFromGroup(List<ulong> extenderIDs, long groupID, string username);
        void AssignUsersToGroup(List<long> userIDs, long groupID, string username);
        void RemoveUsersFromGroup(List<long> userIDs, long groupID, string username);
        User CreateUser(User user, string username);
        void EditUser(User user, string username);
        User GetUserByID(long ID);
        List<User> GetUsers();
        bool RemoveUser(long ID, string username);
    }
}
