using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// Api Model for scenario details
    /// </summary>
    public class JsonScenario
    {
        /// <summary>
        /// Unsigned 64-bit id, unlike the string ids the scenario service takes.
        /// </summary>
        public ulong Id { get; set; }
        public string Name { get; set; }
        public List<ScenarioConnection> Connections { get; set; }
    }
}
