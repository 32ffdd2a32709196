/*
 * Contract for the singleton websocket service. Startup waits once for RegisterEvents, and the /ws
 * endpoint hands each accepted socket to AddClient.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace API.Interfaces
{
    public interface IWebSocketService
    {
        Task AddClient(WebSocket socket);
        Task InformClients(IMessagePayload messagePayload);
        Task RegisterEvents();
    }
}
