/*
 * API-side extender with a string Id; Groups is left out of both Newtonsoft and System.Text.Json
 * output.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace API.Models.Extenders
{
    public class Extender
    {
        public string Id { get; set; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public List<Groups.Group> Groups { get; set; }
    }
}
