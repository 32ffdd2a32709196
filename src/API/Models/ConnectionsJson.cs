namespace API.Models
{
    /// <summary>
    /// API Model for connection information
    /// </summary>
    public class ConnectionsJson
    {
        /// <summary>
        /// The parameterless constructor lets the deserializer create this object. The arrays stay
        /// null until they are set.
        /// </summary>
        public ConnectionsJson() { }
        public string sourceId { get; set; }
        public string[] destinationIds { get; set; }
        public string[] channels { get; set; }
        public string[] monitorIds { get; set; }
    }
}
