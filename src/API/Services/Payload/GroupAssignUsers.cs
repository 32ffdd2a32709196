/*
 * Names a group and the user ids assigned to it, all as strings. Event is kept out of the
 * serialized data.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using API.Interfaces;

namespace API.Services.Payload
{
    public class GroupAssignUsers : IMessagePayload
    {
        public string GroupId { get; set; }
        public List<string> UserIds { get; set; }
        [JsonIgnoreAttribute] public string Event => "GroupAssignUsers";
    }
}
