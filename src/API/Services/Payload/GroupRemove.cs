/*
 * Carries the id of a removed group. Event is ignored by JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class GroupRemove : IMessagePayload
    {
        public string GroupId { get; set; }
        [JsonIgnoreAttribute] public string Event => "GroupRemove";
    }
}
