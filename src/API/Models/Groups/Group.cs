/*
 * A group as the API returns it: id, name, a view-only flag, and the full user and extender models
 * assigned to it.
 */
using System.Collections.Generic;

namespace API.Models.Groups
{
    /// <summary>
    /// API Model for group details
    /// </summary>
    public class Group
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool ViewOnly { get; set; }
        public List<API.Models.Users.User> Users { get; set; }
        public List<API.Models.Extenders.Extender> Extenders { get; set; }
    }
}
