using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace API.Serialization
{
    /// <summary>
    /// Handles the serialization of IpEndPoint Objects
    /// </summary>
    public class IPEndPointConverter : JsonConverter
    {
        /// <summary>
        /// Sets if the object is of a given type
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(System.Net.IPEndPoint);
        }

        /// <summary>
        /// Writes the IpEndpoint
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="value"></param>
        /// <param name="serializer"></param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var endpoint = (IPEndPoint)value;
            JObject jsonEndpoint = new JObject();
            jsonEndpoint.Add("Address", JToken.FromObject(endpoint.Address, serializer));
            jsonEndpoint.Add("Port", endpoint.Port);
            jsonEndpoint.WriteTo(writer);
        }


        /// <summary>
        /// Reads the IpEndpoint
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);

            // Both keys must be present with exactly this casing. Address is read back through the
            // same serializer.
            var address = jObject["Address"].ToObject<IPAddress>(serializer);
            var port = (int) jObject["Port"];

            // A port outside the range 0 to 65535 makes the IPEndPoint constructor throw.
            return new IPEndPoint(address, port);
        }
    }
}
