/*
 * Holds the local and remote extender ids of a new connection, both as strings. Event is ignored
 * by JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class ExtendersConnected : IMessagePayload
    {
        public string LocalExtenderId { get; set; }
        public string RemoteExtenderId { get; set; }
        [JsonIgnoreAttribute] public string Event => "ExtendersConnected";
    }
}
