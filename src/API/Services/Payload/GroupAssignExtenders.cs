/*
 * Names a group and the extender ids assigned to it, all as strings. Event is kept out of the
 * serialized data.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using API.Interfaces;

namespace API.Services.Payload
{
    public class GroupAssignExtenders : IMessagePayload
    {
        public string GroupId { get; set; }
        public List<string> ExtenderIds { get; set; }
        [JsonIgnoreAttribute] public string Event => "GroupAssignExtenders";
    }
}
