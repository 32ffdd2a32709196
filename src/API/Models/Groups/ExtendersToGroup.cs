using System.Collections.Generic;

namespace API.Models.Groups
{
    /// <summary>
    /// API Model for extenders in a group
    /// </summary>
    public class ExtendersToGroup
    {
        /// <summary>
        /// Extender IDs are ulong, while GroupID is long. The list is null until it is set.
        /// </summary>
        public List<ulong> ExtenderIDs { get; set; }
        public long GroupID { get; set; }
    }
}
