/*
 * A settings notification with no data. Event is kept out of the JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class GlobalSettings : IMessagePayload
    {
        [JsonIgnoreAttribute] public string Event => "GlobalSettings";
    }
}
