/*
 * Carries the id of a newly created group. Event is ignored by JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class GroupCreate : IMessagePayload
    {
        public string GroupId { get; set; }
        [JsonIgnoreAttribute] public string Event => "GroupCreate";
    }
}
