namespace API.Interfaces
{
    /// <summary>
    /// Payload broadcast to websocket clients. Implementers supply only the event name.
    /// </summary>
    public interface IMessagePayload
    {
        /// <summary>
        /// The event name sent to the websocket clients.
        /// </summary>
        string Event { get; }
    }
}
