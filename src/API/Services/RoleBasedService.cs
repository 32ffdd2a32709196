/*
 * Manages groups and users by writing each change to the database through a short-lived
 * SwitchingManagerContext, then mirroring it onto the in-memory permission objects of the KVM
 * protocol layer. Database groups and runtime groups are linked by negating the id: database group
 * 7 is looked up as runtime group -7. Runtime users instead use their database id cast to int,
 * without negation. Extender assignments are first widened to every member of each extender's
 * multihead group, so the database and the runtime group receive the same expanded list. Mapper
 * must be set before any mapping call, and RequestSenderUserID before CreateUser or GetUsers so
 * the GroupAdmin rules apply to the right sender.
 */
using API.Interfaces.RoleBased;
using API.Models.Groups;
using API.Models.Users;
using AutoMapper;
using Database;
using Database.Model;
using log4net;
using log4net.Repository.Hierarchy;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.PermissionSystem;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Group = API.Models.Groups.Group;
using User = API.Models.Users.User;
using RuntimeGroup = KVM.Protocol.PermissionSystem.Group;
using RuntimeUser = KVM.Protocol.PermissionSystem.User;

namespace API.Services
{
    /// <summary>
    /// Each public method opens and disposes its own database context, so no tracked entities
    /// survive between calls. Entities read from the database are mapped to API models before that
    /// context closes.
    /// </summary>
    public class RoleBasedService : IRoleBasedService, IUserGroupManagable
    {
        /// <summary>
        /// Shared by all instances; the mutating methods log the acting username and the affected
        /// names at debug level.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Converts between API models and database entities; it is not created here, so it has to
        /// be assigned before any method that maps is called.
        /// </summary>
        public IMapper Mapper { get; set; }

        /// <summary>
        /// Id of the user making the current request. CreateUser and GetUsers load this user to
        /// check for the GroupAdmin role, and an id that matches no user skips that check.
        /// </summary>
        public long RequestSenderUserID { get; set; }
        /// <summary>
        /// Creates a Group instance and writes it down in the Database.
        /// </summary>
        /// <param name="name">Name of the group.</param>
        /// <param name="viewOnly">If true, Users that are members of this group can't change the routing between devices in the setup.</param>
        /// <returns></returns>
        public Group CreateGroup(string name, bool viewOnly, string username)
        {
            Group g = null;
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                // Group names are treated as unique: if a group already has this name nothing is
                // created and the method returns null.
                Database.Model.Group testGroup = context.Groups.Where(x => x.Name == name).FirstOrDefault();
                if(testGroup == null)
                {
                    g = new Group
                    {
                        Name = name,
                        ViewOnly = viewOnly
                    };
                    var groupModel = Mapper.Map<Database.Model.Group>(g);
                    context.Groups.Add(groupModel);
                    context.SaveChanges();
                    _logger.Debug("User: " + username + ", created group " + g.Name + ", Viewonly: " + g.ViewOnly);
                    // The id only exists after SaveChanges has inserted the row, so it is copied
                    // back here before the runtime group is built from it.
                    g.Id = (long)groupModel.Id;

                    // The runtime group gets the negated database id (database id 12 becomes -12),
                    // the key the other group methods use when searching Authority.GetGroups().
                    // The instance itself is not kept by this method.
                    new RuntimeGroup((int)-(g.Id), name, viewOnly);
                }
            }

            return g;
        }
        /// <summary>
        /// Change the name of a given Group, if the new name isnÂ´t null or an empty string.
        /// </summary>
        /// <param name="id">Id of the Group getting editted.</param>
        /// <param name="newName">The new name for the Group.</param>
        public void EditGroup(long id, string newName, string username)
        {
            // A null or empty name is ignored entirely, leaving both the database row and the
            // runtime group unchanged.
            if (newName != null && newName != String.Empty)
            {
                using (SwitchingManagerContext context = new SwitchingManagerContext())
                {
                    var resultSet = context.Groups.Where(x => x.Id == (ulong)id).FirstOrDefault();

                    if (resultSet != null)
                    {
                        resultSet.Name = newName;
                        context.SaveChanges();
                        _logger.Debug("User: " + username + ", edited group " + resultSet.Name);

                    }
                }
                // The runtime group is renamed even when no database row had this id, as long as a
                // runtime group with the negated id exists.
                var runtimeGroup = Authority.GetGroups().Where(x => x.Id == -id).FirstOrDefault();

                if (runtimeGroup != null)
                {
                    runtimeGroup.Name = newName;
                }
            }
        }

        /// <summary>
        /// Changes the Access of a Group, if viewonly is true, all members have access only to view thing but not change on them.
        /// </summary>
        /// <param name="id">The id of the group to be editted.</param>
        /// <param name="newAccess">The new value.</param>
        public void EditGroupAccess(long id, bool newAccess, string username)
        {
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                var resultSet = context.Groups.Where(x => x.Id == (ulong)id).FirstOrDefault();

                if (resultSet != null)
                {
                    var oldAccess = resultSet.ViewOnly;
                    resultSet.ViewOnly = newAccess;
                    context.SaveChanges();
                    _logger.Debug("User: " + username + ", changed Group Access of " + resultSet.Name + ", from Viewonly "+oldAccess+" to "+resultSet.ViewOnly );

                }
                // As in EditGroup, the runtime flag is updated whether or not the database row was
                // found.
                var runtimeGroup = Authority.GetGroups().Where(x => x.Id == -id).FirstOrDefault();

                if (runtimeGroup != null)
                {
                    runtimeGroup.ViewOnly = newAccess;
                }

            }
        }
        /// <summary>
        /// Gets a list of all Group instances that exists in the system.
        /// </summary>
        /// <returns></returns>
        public List<Group> GetGroups()
        {
            List<Group> response = null;
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                // Users and Extenders are loaded eagerly because the context is disposed right
                // after mapping, so the mapped groups must already carry their memberships.
                response = Mapper.Map<List<Group>>(context.Groups.Include(x => x.Users).Include(x => x.Extenders).ToList());
            }

            return response;
        }

        /// <summary>
        /// Gets the Group instance with the given Id.
        /// </summary>
        /// <param name="ID">The Id of the Group to be retrieved.</param>
        /// <returns></returns>
        public Group GetGroupByID(long ID)
        {
            Group response = null;
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                // FirstOrDefault yields null when no group has this id, and that null is what gets
                // passed to the mapper.
                var contextGroup = context.Groups.Include(x => x.Users).Include(x => x.Extenders).Where(x => x.Id == (ulong)ID).FirstOrDefault();
                response = Mapper.Map<Group>(contextGroup);
            }

            return response;
        }

        /// <summary>
        /// Removes the Group with the given id.
        /// </summary>
        /// <param name="ID">The Id of the Group to be removed.</param>
        /// <returns></returns>
        public bool RemoveGroup(long ID, string username)
        {
            bool response = false;

            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                var resultSet = context.Groups.Where(x => x.Id == (ulong)ID).FirstOrDefault();

                if (resultSet != null)
                {
                    context.Groups.Remove(resultSet);
                    _logger.Debug("User: " + username + ", removed Group: " + resultSet.Name);

                    context.SaveChanges();
                    response = true;
                }
            }

            // The runtime group is looked up and removed even when no database row was deleted;
            // the return value reflects only the database outcome.
            var runtimeGroupResult = Authority.GetGroups().Where(x => x.Id == -ID).FirstOrDefault();

            Authority.RemoveAuthority(runtimeGroupResult);

            return response;
        }

        public void AssignExtenderToGroup(List<ulong> extenderIDs, long groupID, string username)
        {
            // Replaces the caller's list with the expanded one: ids unknown to the ExtenderManager
            // are dropped and multihead partners are added before either store is touched.
            extenderIDs = this.GetIdsIncludingMultiheadMembersOfExtenders(extenderIDs);

            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                var resultSet = context.Groups.Where(x => x.Id == (ulong)groupID).FirstOrDefault();
                var logResult = "";
                if (resultSet != null)
                {
                    foreach (var extenderID in extenderIDs)
                    {
                        // Ids with no database extender are skipped without error and do not
                        // appear in the log line.
                        var extenderResult = context.Extenders.Where(x => x.Id == extenderID).FirstOrDefault();
                        if (extenderResult != null)
                        {
                            resultSet.Extenders.Add(extenderResult);
                            logResult = logResult + " " + extenderResult.Id;
                        }
                    }
                    _logger.Debug("User: " + username + ", assigned the following Extenders: " + logResult + ", to Group: " + resultSet.Name);
                    // A single SaveChanges after the loop writes all added extenders together.
                    context.SaveChanges();
                }
            }

            // The runtime side is updated even when the database group was missing, using the same
            // expanded id list.
            var runtimeGroupResult = Authority.GetGroups().Where(x => x.Id == -groupID).FirstOrDefault();

            if (runtimeGroupResult != null)
            {
                foreach (var extenderID in extenderIDs)
                {
                    var extenderResult = KVM.Protocol.KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)extenderID);

                    if (extenderResult != null)
                    {
                        runtimeGroupResult.AddAllowedExtender(extenderResult);
                    }
                }
            }
        }

        public void RemoveExtenderFromGroup(List<ulong> extenderIDs, long groupID, string username)
        {
            // Expanded the same way as in AssignExtenderToGroup, so removing one head of a
            // multihead setup also removes its partners.
            extenderIDs = this.GetIdsIncludingMultiheadMembersOfExtenders(extenderIDs);

            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                // Extenders are included because the lookup below searches the group's own
                // collection, so only extenders actually assigned to this group can be removed.
                var resultSet = context.Groups.Include(x => x.Extenders).Where(x => x.Id == (ulong)groupID).FirstOrDefault();

                var logResult = "";
                if (resultSet != null)
                {
                    foreach (var extenderID in extenderIDs)
                    {
                        var extenderResult = resultSet.Extenders.Where(x => x.Id == extenderID).FirstOrDefault();

                        if (extenderResult != null)
                        {
                            resultSet.Extenders.Remove(extenderResult);
                            logResult = logResult + " " + extenderResult.Id;
                        }
                    }
                    _logger.Debug("User: " + username + ", removed the following Extenders: " + logResult+", from Group: "+resultSet.Name);
                    context.SaveChanges();
                }
            }

            var runtimeGroupResult = Authority.GetGroups().Where(x => x.Id == -groupID).FirstOrDefault();

            if (runtimeGroupResult != null)
            {
                foreach (var extenderID in extenderIDs)
                {
                    var extenderResult = KVM.Protocol.KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)extenderID);

                    if (extenderResult != null)
                    {
                        runtimeGroupResult.RemoveAllowedExtender(extenderResult);
                    }
                }
            }
        }

        public void AssignUsersToGroup(List<long> userIDs, long groupID, string username)
        {
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                var resultSet = context.Groups.Where(x => x.Id == (ulong)groupID).FirstOrDefault();

                var logResult = "";
                var logGroup = "";

                // A missing group ends the method before any database or runtime change, unlike
                // the extender methods, which still update the runtime group.
                if (resultSet == null)
                    return;

                foreach (var userID in userIDs)
                {
                    var userResult = context.Users.Where(x => x.Id == (ulong)userID).FirstOrDefault();

                    if (userResult != null)
                    {
                        resultSet.Users.Add(userResult);
                        logResult = logResult + " " + userResult.Username;
                    }

                    // Runtime users are keyed by the database id cast to int, without negation,
                    // while the runtime group lookup uses the negated group id.
                    RuntimeUser runtimeUserResult = RuntimeUser.GetById((int)userID);
                    RuntimeGroup runtimeGroupResult = Authority.GetGroups().Where(x => x.Id == -groupID).FirstOrDefault();

                    if (runtimeUserResult != null && runtimeGroupResult != null)
                    {
                        runtimeUserResult.Groups.Add(runtimeGroupResult);
                        // The group name is captured only when a runtime user and group were both
                        // found, so the log shows an empty group name if no runtime user matched
                        // any id.
                        logGroup = runtimeGroupResult.Name;
                    }
                }
                _logger.Debug("User: " + username + ", assigned the following Users: " + logResult+ " to Group: "+logGroup);
                // Runtime memberships were already changed inside the loop; the database changes
                // for all users are saved together only here.
                context.SaveChanges();
            }
        }

        public void RemoveUsersFromGroup(List<long> userIDs, long groupID, string username)
        {
            var logResult = "";
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                // Users are included so that the removal below acts on the loaded membership
                // collection of this group.
                var resultSet = context.Groups.Include(x => x.Users).Where(x => x.Id == (ulong)groupID).FirstOrDefault();

                if (resultSet == null)
                    return;

                foreach (var userID in userIDs)
                {
                    var userResult = context.Users.Where(x => x.Id == (ulong)userID).FirstOrDefault();

                    if (userResult != null)
                    {
                        resultSet.Users.Remove(userResult);
                        logResult = logResult + userResult.Username+" ";
                    }


                    // Runtime membership is removed per user independently of the database result,
                    // matched the same way as in AssignUsersToGroup.
                    RuntimeUser runtimeUserResult = RuntimeUser.GetById((int)userID);
                    RuntimeGroup runtimeGroupResult = Authority.GetGroups().Where(x => x.Id == -groupID).FirstOrDefault();

                    if (runtimeUserResult != null && runtimeGroupResult != null)
                    {
                        runtimeUserResult.Groups.Remove(runtimeGroupResult);
                    }

                }
                _logger.Debug("User: " + username + ", removed Users from Group: " + resultSet.Name+", Users removed: "+logResult);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Searches for all instances of devices matching the specified UIDs.
        /// Retrieves the MultiheadGroup (if existant) of each for this instance.
        /// Then searches for all devices that are part of any retrieved groups,
        /// and returns all matching devices as a list.
        /// </summary>
        /// <param name="extenderIDs"></param>
        /// <returns></returns>
        private List<ulong> GetIdsIncludingMultiheadMembersOfExtenders(List<ulong> extenderIDs)
        {
            // Example: input [5], where extender 5 shares a multihead group with 6, gives [5, 6].
            // Input [5, 6] gives [5, 6, 6, 5], because each input adds its partners again and the
            // list is not de-duplicated.
            var ids = new List<ulong>();

            foreach (var id in extenderIDs)
            {
                var extender = KVM.Protocol.KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)id);

                // Ids the ExtenderManager doesn't know are left out of the result entirely,
                // including any multihead partners they might have.
                if (extender == null)
                    continue;

                // The extender's own id comes first, followed by its partners.
                ids.Add((ulong)extender.ExtenderID);

                if (extender.MultiheadGroup == null)
                    continue;

                foreach (var memberExtender in extender.MultiheadGroup.Extenders)
                {
                    // The reference comparison skips the extender itself, so its own id is not
                    // added a second time from its group.
                    if (memberExtender is BaseKvmExtender baseExt && baseExt == extender)
                        continue;

                    ids.Add(memberExtender.ExtenderID.Value);
                }
            }

            return ids;
        }



        //USER CRUD //


        /// <summary>
        /// Creates a User instance and writes it down in the Database.
        /// </summary>
        /// <param name="user">The user to create.</param>
        /// <param name="username">The username of the user sending the request.</param>
        /// <returns>The created user, or null if not successful.</returns>
        public User CreateUser(User user, string username)
        {
            User response = null;

            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                // Creating a UniversalAdmin returns null once the stored number of UniversalAdmins
                // has reached Licensing.AllowedAdmins; with a limit of 2 and two admins stored, a
                // third is refused.
                if (user.Role == "UniversalAdmin")
                {
                    if (context.Users.Where(x => x.Role == "UniversalAdmin").Count() >= Licensing.AllowedAdmins)
                        return response;
                   
                }

                // An existing username also yields null, with nothing written.
                var u = context.Users.Where(x => x.Username == user.Username).FirstOrDefault();


                if (u == null)
                {
                    var newUser = Mapper.Map<Database.Model.User>(user);
                    // A null password stays null; otherwise only the hash from ASP.NET Core
                    // Identity's PasswordHasher is stored, never the plain text.
                    newUser.Password = user.Password == null ? null : new PasswordHasher<Database.Model.User>().HashPassword(newUser, user.Password);
                    var groupAdminResult = context.Users.Include(x => x.Groups).Where(x => x.Id == (ulong)RequestSenderUserID).FirstOrDefault();

                    if (groupAdminResult != null && groupAdminResult.Role == "GroupAdmin")
                    {
                        // When the sender is a GroupAdmin, the new user is given the sender's
                        // group collection and so ends up in the same groups.
                        newUser.Groups = groupAdminResult.Groups;
                    }
                                       
                    context.Users.Add(newUser);
                    context.SaveChanges();
                    _logger.Debug("User: " + username + ", created User " + newUser.Username);

                    // The returned object is the caller's own model, updated with the new database
                    // id.
                    response = user;
                    response.Id = (long)newUser.Id;

                    // The runtime user gets the hashed password and the role string, and is
                    // flagged as admin only for the UniversalAdmin role.
                    var runtimeUser = new RuntimeUser((int)user.Id, user.Username, newUser.Password) { RoleString = user.Role };

                    if (user.Role == "UniversalAdmin")
                        runtimeUser.IsAdmin = true;
                }
            }

            return response;
        }

        public void EditUser(User user, string username)
        {
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                var resultSet = context.Users.Where(x => x.Id == (ulong)user.Id).FirstOrDefault();

                // Password and role are each changed only when supplied as non-empty strings.
                // Username and groups are not edited here, and no runtime user is updated.
                if (user.Password != null && user.Password != String.Empty)
                {
                    resultSet.Password = new PasswordHasher<Database.Model.User>().HashPassword(resultSet, user.Password);
                }

                if (user.Role != null && user.Role != String.Empty)
                {
                    // The count includes the edited user if they are already a UniversalAdmin. Any
                    // other role is applied directly; promotion to UniversalAdmin happens only
                    // below the limit, so with a limit of 3 and three admins stored the role stays
                    // as it was, without any error.
                    var admins = context.Users.Where(x => x.Role == "UniversalAdmin").Count();
                    if (user.Role != "UniversalAdmin")
                    {
                        resultSet.Role = user.Role;
                    }
                    else if (admins < Licensing.AllowedAdmins)
                    {
                        resultSet.Role = user.Role;
                    }
                }
                _logger.Debug("User: " + username + ", edited User " + resultSet.Username);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Gets a certain User by its Id.
        /// </summary>
        /// <param name="ID">The id of the user to return.</param>
        /// <returns></returns>
        public User GetUserByID(long ID)
        {
            User response = null;
            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                // Groups are loaded eagerly so the mapped user carries its memberships; an unknown
                // id leaves the response null.
                var groupAdminResult = context.Users.Include(x => x.Groups).Where(x => x.Id == (ulong)ID).FirstOrDefault();
                if (groupAdminResult != null)
                {
                    response = Mapper.Map<User>(groupAdminResult);
                }
            }
            return response;
        }

        /// <summary>
        /// Get a list of all Users in the system.
        /// </summary>
        /// <returns></returns>
        public List<User> GetUsers()
        {
            List<User> response = null;


            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                
                // All users are loaded with their groups first, so any GroupAdmin filtering below
                // runs in memory.
                var result = context.Users.Include(x => x.Groups).ToList();
                var groupAdminResult = context.Users.Include(x => x.Groups).Where(x => x.Id == (ulong)RequestSenderUserID).FirstOrDefault();

                if (groupAdminResult != null && groupAdminResult.Role == "GroupAdmin")
                {
                    // A GroupAdmin sees only users whose first group matches the sender's first
                    // group, the sender included. If the sender has no group, the comparison is
                    // against null and no user matches, so the list is empty.
                    var groupAdminGroup = groupAdminResult.Groups.ElementAtOrDefault(0);
                    result = result.Where(x => x.Groups.Count > 0 && x.Groups.ElementAt(0).Id == groupAdminGroup?.Id).ToList();
                }
              
                response = Mapper.Map<List<User>>(result);
            }

            return response;
        }

        /// <summary>
        /// Removes the User with the given Id from the Database.
        /// </summary>
        /// <param name="ID">The id of the User to remove.</param>
        /// <returns></returns>
        public bool RemoveUser(long ID, string username)
        {
            bool response = false;

            using (SwitchingManagerContext context = new SwitchingManagerContext())
            {
                var result = context.Users.Where(x => x.Id == (ulong)ID).FirstOrDefault();

                // An unknown id returns false without touching the runtime users.
                if (result == null)
                {
                    response = false;

                    return response;
                }

                // The runtime user, matched on the same numeric id, is removed from the Authority
                // before the database row is deleted.
                var runtimeUserResult = Authority.GetUsers().Where(user => user.Id == (long)result.Id).FirstOrDefault();

                Authority.RemoveAuthority(runtimeUserResult);

                context.Users.Remove(result);
                context.SaveChanges();
                _logger.Debug("User: " + username + ", removed User " + result.Username);

                response = true;
            }



            return response;
        }
    }

}
