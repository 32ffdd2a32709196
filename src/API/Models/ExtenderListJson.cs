using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// API Model for a list of extender ids
    /// </summary>
    public class ExtenderListJson
    {
        /// <summary>
        /// Extender IDs are unsigned 64-bit values. The list is null until it is set.
        /// </summary>
        public List<ulong> ExtenderIDs { get; set; }
    }
}
