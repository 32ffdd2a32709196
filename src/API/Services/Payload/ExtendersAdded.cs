/*
 * Lists the ids of all extenders added in one collection change. Event is not serialized.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using API.Interfaces;

namespace API.Services.Payload
{
    public class ExtendersAdded : IMessagePayload
    {
        public List<string> ExtenderIds { get; set; }
        [JsonIgnoreAttribute] public string Event => "ExtendersAdded";
    }
}
