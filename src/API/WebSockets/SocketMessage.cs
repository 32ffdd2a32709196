using Newtonsoft.Json;

namespace API.WebSockets
{
    /// <summary>
    /// A message to the websocket clients: the event's name and its data.
    /// </summary>
    public class SocketMessage<T>
    {
        public string Event { get; set; }
        public T Data { get; set; }

        /// <summary>
        /// Newtonsoft defaults keep the property names "Event" and "Data" as written.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
