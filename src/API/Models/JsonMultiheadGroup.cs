using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// API Model for multihead group information
    /// </summary>
    public class JsonMultiheadGroup
    {
        /// <summary>
        /// id is a string here, unlike the numeric IDs in the group models.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public List<string> extenders { get; set; }
    }
}
