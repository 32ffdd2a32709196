/*
 * Carries the id of a removed user. Event is ignored by JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class UserRemove : IMessagePayload
    {
        public string UserId { get; set; }
        [JsonIgnoreAttribute] public string Event => "UserRemove";
    }
}
