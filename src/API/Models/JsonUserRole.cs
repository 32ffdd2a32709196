namespace API.Models
{
    /// <summary>
    /// API Model for user role details
    /// </summary>
    public class JsonUserRole
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// securityLevel is carried as a string, not a number.
        /// </summary>
        public string securityLevel { get; set; }
    }
}
