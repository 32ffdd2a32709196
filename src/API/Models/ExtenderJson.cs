using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// API Model for all extender details
    /// </summary>
    public class ExtenderJson
    {
        /// <summary>
        /// Info and Settings start as empty dictionaries rather than null, so callers can add
        /// entries without a null check.
        /// </summary>
        public Dictionary<string, object> Info { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, object> Settings { get; set; } = new Dictionary<string, object>();
        public string DeviceId { get; set; }
    }
}
