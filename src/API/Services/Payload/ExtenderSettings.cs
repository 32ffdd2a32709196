/*
 * Names the extender whose settings changed. Only ExtenderId is serialized as data.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class ExtenderSettings : IMessagePayload
    {
        public string ExtenderId { get; set; }
        [JsonIgnoreAttribute] public string Event => "ExtenderSettings";
    }
}
