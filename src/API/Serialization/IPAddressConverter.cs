using Newtonsoft.Json;
using System;
using System.Net;

namespace API.Serialization
{
    /// <summary>
    /// Handles the serialization of IPAddress Objects
    /// </summary>
    public class IPAddressConverter : JsonConverter
    {
        /// <summary>
        /// Sets if the object is of a given type
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            // Matches IPAddress exactly, so subclasses do not use this converter.
            return objectType == typeof(IPAddress);
        }
        
        /// <summary>
        /// Writes the IP Address
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="value"></param>
        /// <param name="serializer"></param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        /// <summary>
        /// Reads the IP Address from JSON
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Expects a JSON string. Any other token fails the cast. A JSON null, or text that is
            // not an address, makes IPAddress.Parse throw.
            var ipAddress = IPAddress.Parse((string)reader.Value);

            return ipAddress;
        }
    }
}
