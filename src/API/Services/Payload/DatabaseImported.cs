/*
 * A notification payload with no data. Its Event name is kept out of JSON by JsonIgnore.
 */
using Newtonsoft.Json;
using API.Interfaces;

namespace API.Services.Payload
{
    public class DatabaseImported : IMessagePayload
    {
        [JsonIgnoreAttribute] public string Event => "DatabaseImported";
    }
}
