/*
 * Carries the id of an edited user. Event is ignored by JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class UserEdit : IMessagePayload
    {
        public string UserId { get; set; }
        [JsonIgnoreAttribute] public string Event => "UserEdit";
    }
}
