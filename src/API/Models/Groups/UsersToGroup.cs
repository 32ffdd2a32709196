using System.Collections.Generic;

namespace API.Models.Groups
{
    /// <summary>
    /// API Model for users in a group
    /// </summary>
    public class UsersToGroup
    {
        /// <summary>
        /// User IDs are long, the same type as User.Id. The list is null until it is set.
        /// </summary>
        public List<long> UserIDs { get; set; }
        public long GroupID { get; set; }
    }
}
