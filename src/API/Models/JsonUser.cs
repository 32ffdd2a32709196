/*
 * User data exchanged with clients. Ids are strings, isAdmin is nullable so an absent value stays
 * null, and extender lists are string arrays.
 */
namespace API.Models
{
    /// <summary>
    /// API Model for user details
    /// </summary>
    public class JsonUser
    {
        public string id { get; set; }
        public string username { get; set; }
        public bool? isAdmin { get; set; }
        public string[] extenderIds { get; set; }
        public string[] favExtenderIds { get; set; }
        public string userRole { get; set; }
        public string password { get; set; }

    }
}
