/*
 * Carries the id of a newly created user. Event is ignored by JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class UserCreate : IMessagePayload
    {
        public string UserId { get; set; }
        [JsonIgnoreAttribute] public string Event => "UserCreate";
    }
}
