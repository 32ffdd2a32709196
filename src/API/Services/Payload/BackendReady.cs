/*
 * A payload with no data. Event is ignored by JSON, so only the message envelope names it.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class BackendReady : IMessagePayload
    {
        [JsonIgnoreAttribute] public string Event => "BackendReady";
    }
}
