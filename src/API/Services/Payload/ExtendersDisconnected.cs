/*
 * Holds the local and remote extender ids of a closed connection, both as strings. Event is
 * ignored by JSON.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class ExtendersDisconnected : IMessagePayload
    {
        public string LocalExtenderId { get; set; }
        public string RemoteExtenderId { get; set; }
        [JsonIgnoreAttribute] public string Event => "ExtendersDisconnected";
    }
}
