namespace API.Models.Groups
{
    /// <summary>
    /// API Model for new group information
    /// </summary>
    public class NewGroup
    {
        /// <summary>
        /// There is no Id field, so a new group carries only its name and view-only flag.
        /// </summary>
        public string Name { get; set; }
        public bool ViewOnly { get; set; }
    }
}
