/*
 * Keeps the runtime users and groups in two static lists. The User and Group constructors register
 * themselves, so creating one adds it. RemoveAuthority takes out a user, or a group together with
 * every user's membership in it, and Clear empties both lists. UserRole keeps its own list, which
 * is locked and keyed by ID, while the user and group lists are used without locking.
 */
using KVM.Protocol.Classes.Extender;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KVM.Protocol.PermissionSystem
{
    /// <summary>
    /// The runtime users and groups of the switching manager.
    /// </summary>
    public static class Authority
    {
        private static readonly List<User> Users = new List<User>();
        private static readonly List<Group> Groups = new List<Group>();

        /// <summary>
        /// Returns the live list rather than a copy, so callers' changes affect the registry.
        /// </summary>
        public static List<User> GetUsers() => Users;

        public static List<Group> GetGroups() => Groups;

        internal static void Add(User user) => Users.Add(user);

        internal static void Add(Group group) => Groups.Add(group);

        /// <summary>
        /// Removes a user or a group; null is ignored.
        /// </summary>
        public static void RemoveAuthority(object authority)
        {
            if (authority is User user)
            {
                Users.Remove(user);
            }
            else if (authority is Group group)
            {
                Groups.Remove(group);
                // Removes the group from each user's membership so that no user keeps a removed
                // group.
                Users.ForEach(u => u.Groups.Remove(group));
            }
        }

        public static void Clear()
        {
            Users.Clear();
            Groups.Clear();
        }
    }

    public class User
    {
        public User(int id, string name, string password)
        {
            Id = id;
            Name = name;
            Password = password;
            // Registering here means every constructed User joins the list. Ids are not checked
            // for duplicates.
            Authority.Add(this);
        }

        public int Id { get; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string RoleString { get; set; }
        public bool IsAdmin { get; set; }
        public List<Group> Groups { get; } = new List<Group>();
        public List<BaseKvmExtender> AllowedExtenders { get; } = new List<BaseKvmExtender>();
        /// <summary>
        /// Keyed by order, so favourites enumerate in ascending order. Reusing an order replaces
        /// the earlier extender.
        /// </summary>
        public SortedDictionary<int, BaseKvmExtender> FavoriteExtenders { get; } = new SortedDictionary<int, BaseKvmExtender>();

        public void AddAllowedExtender(BaseKvmExtender extender)
        {
            // Null and duplicates are skipped.
            if (extender != null && !AllowedExtenders.Contains(extender))
            {
                AllowedExtenders.Add(extender);
            }
        }

        public void AddFavoriteExtender(BaseKvmExtender extender, int order)
        {
            if (extender != null)
            {
                FavoriteExtenders[order] = extender;
            }
        }

        /// <summary>
        /// The first user with that id, or null when none has it.
        /// </summary>
        public static User GetById(int id) => Authority.GetUsers().FirstOrDefault(u => u.Id == id);
    }

    public class Group
    {
        /// <summary>
        /// Creates the group and registers it.
        /// </summary>
        public Group(int id, string name, bool viewOnly)
        {
            Id = id;
            Name = name;
            ViewOnly = viewOnly;
            Authority.Add(this);
        }

        public int Id { get; }
        public string Name { get; set; }
        public bool ViewOnly { get; set; }
        public List<BaseKvmExtender> AllowedExtenders { get; } = new List<BaseKvmExtender>();

        public void AddAllowedExtender(BaseKvmExtender extender)
        {
            // Duplicates are skipped, so each extender appears at most once.
            if (!AllowedExtenders.Contains(extender))
            {
                AllowedExtenders.Add(extender);
            }
        }

        public void RemoveAllowedExtender(BaseKvmExtender extender) => AllowedExtenders.Remove(extender);
    }

    public class UserRole
    {
        private static readonly List<UserRole> Roles = new List<UserRole>();

        public UserRole(Guid id, string name, int securityLevel)
        {
            ID = id;
            Name = name;
            SecurityLevel = securityLevel;
        }

        public Guid ID { get; }
        public string Name { get; set; }
        public int SecurityLevel { get; set; }

        /// <summary>
        /// Adds the role, or updates the one with its id.
        /// </summary>
        public static void AddUserRole(UserRole role)
        {
            lock (Roles)
            {
                // Replacing a role removes the old entry and adds the new one at the end of the
                // list.
                Roles.RemoveAll(r => r.ID == role.ID);
                Roles.Add(role);
            }
        }

        public static List<UserRole> GetAllUserRoles()
        {
            lock (Roles)
            {
                // Copies under the lock, so callers can enumerate without holding it.
                return Roles.ToList();
            }
        }
    }
}
