/*
 * Pairs one extender id with its license strings, with both fields exposed to Json.NET through
 * JsonProperty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// API Model for extender licenses
    /// </summary>
    public class LicensesHwRequestObj
    {
        [JsonProperty]
        public string ExtenderID;

        [JsonProperty]
        public List<string> Licenses;

        public LicensesHwRequestObj () 
        {
            // Starts Licenses as an empty list, so code can add to a new instance without a null
            // check.
            Licenses = new List<string>();
        }
    }
}
