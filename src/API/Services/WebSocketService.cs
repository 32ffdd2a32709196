/*
 * Keeps a registry of connected websocket clients and pushes JSON event messages to them.
 * AddClient registers a socket under a generated id, sends the client that id, then reads from the
 * socket until it leaves the Open state, and removes the entry on the way out. RegisterEvents
 * waits for the protocol's ExtenderManager and watches its extender collection. The collection
 * handler attaches or detaches per-extender handlers, and each of those turns an extender event
 * into a payload. Every payload goes through InformClients and SendAll to all open sockets.
 * Per-socket semaphores keep sends on one socket from overlapping. Redundancy events decide
 * whether new sockets are accepted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Collections.Specialized;
using API.Interfaces;
using KVM.Protocol.EventArguments;
using API.Services.Payload;
using API.WebSockets;
using Protocol = KVM.Protocol;
using KVM.Protocol.Classes;
using System.Runtime.CompilerServices;
using System.Threading;

namespace API.Services
{
    /// <summary>
    /// The WebSocket service is used to keep track of the connected websocket sessions and send specific messages to all or some of them.
    /// Also it registers for events and send those to the websocket sessions.
    /// </summary>
    public class WebSocketService : IWebSocketService
    {
        /// <summary>
        /// Maps generated ids such as "WebClient42" to sockets. Entries are removed by AddClient's
        /// finally block or all at once by DisconnectAllWebSockets. It is concurrent because
        /// handlers and accepting requests may touch it at the same time.
        /// </summary>
        private ConcurrentDictionary<string, WebSocket> _clients;
        /// <summary>
        /// A weak table, so an entry lives only as long as its socket is otherwise reachable and
        /// does not keep closed sockets alive.
        /// </summary>
        private readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> _sendLocks = new ConditionalWeakTable<WebSocket, SemaphoreSlim>();

        //Flag to discard new websocket requests (will be used for redundancy changes)
        public bool DiscardNewWebSockets;
        /// <summary>
        /// Subscribes to two static redundancy events. Those static events then reference this
        /// instance for as long as the process runs.
        /// </summary>
        public WebSocketService()
        {
            _clients = new ConcurrentDictionary<string, WebSocket>();
            Protocol.KvmProtocol.RedundancyStatusChanged += RedundancyChanged;
            Protocol.InterMangerCom.RedundancyStatusChanged += RedundancyChanged;
        }

        /// <summary>
        /// A DisableWebsocket value of true blocks new sockets and empties the client list. Any
        /// later event that carries false accepts sockets again.
        /// </summary>
        private void RedundancyChanged(object obj, ApiRedundancyChangedEventArgs discardWS)
        {
            if (discardWS.DisableWebsocket)
            {
                DiscardNewWebSockets = true;
                // Kick all websocket clients
                DisconnectAllWebSockets();
            }
            else
                DiscardNewWebSockets = false;
        }

        /// <summary>
        /// Adds a websocket to the connected session list. Also starts waiting for incoming messages.
        /// </summary>
        /// <param name="socket"></param>
        public async Task AddClient(WebSocket socket)
        {
            // While discarding, the socket is neither registered nor read, and this method does
            // not close it.
            if (DiscardNewWebSockets)
            {
                return;
            }
            // Set before TryAdd, so the finally block can take out this client's entry however the
            // try block ends.
            string id = null;
            try
            {
                id = GenerateId();
                // TryAdd fails if another connection claimed the same id between GenerateId's
                // check and this line. The socket is then left unread.
                if (!_clients.TryAdd(id, socket))
                    return;
                // The id message is sent and waited for before the receive loop begins. A failure
                // surfaces as an exception inside this try block and is swallowed by its catch.
                SendClientTheirId(id, socket).Wait();

                // Exits once the socket leaves Open, for example to CloseReceived after the peer
                // sends a close frame, or to Aborted.
                while (socket.State == WebSocketState.Open)
                {
                    // Reads in chunks of 4096 bytes, so a 10000-byte message arrives as three
                    // reads of 4096, 4096 and 1808 bytes, joined in package.
                    var buffer = new byte[4096];
                    var package = new List<byte>();
                    WebSocketReceiveResult result;
                    //receive all packages until the end of message is reached
                    do
                    {
                        // Uses CancellationToken.None, so the read waits as long as the peer sends
                        // nothing.
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        package.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);

                    string msg = Encoding.ASCII.GetString(package.ToArray());
                    if (string.IsNullOrEmpty(msg))
                        continue;
                }
                // Answers the peer's close. If the socket is already aborted this throws, and the
                // catch below absorbs the exception.
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The pair overload removes the entry only while the id still maps to this socket,
                // so another client's entry under the same id is left in place.
                if (id != null)
                    _clients.TryRemove(new KeyValuePair<string, WebSocket>(id, socket));
            }
        }


        /// <summary>
        /// Informs all connected api clients about the given event and its payload
        /// </summary>
        /// <param name="messagePayload"></param>
        /// <returns></returns>
        public async Task InformClients(IMessagePayload messagePayload)
        {
            // Wraps the payload in an envelope that names the event. The payload classes mark
            // Event with JsonIgnore, so the name is not repeated inside Data.
            var message = new SocketMessage<IMessagePayload>
            {
                Event = messagePayload.Event,
                Data = messagePayload
            };
            // Completes only after every open socket has been tried. The extender handlers below
            // do not await it, so their sends run on without blocking the raised event.
            await SendAll(message.ToJson());
        }

        /// <summary>
        /// Registers all required information to send when specific events occur
        /// </summary>
        /// <returns></returns>
        public async Task RegisterEvents()
        {
            // Polls every 10 ms on a pool thread until ExtenderManager exists, with no timeout.
            // Calling RegisterEvents twice subscribes twice, and every collection change is then
            // reported twice.
            await Task.Run(() =>
            {
                while (Protocol.KvmProtocol.ExtenderManager == null)
                {
                    Thread.Sleep(10);
                }
                if (Protocol.KvmProtocol.ExtenderManager != null)
                {
                    Protocol.KvmProtocol.ExtenderManager.AssociatedExtenders.CollectionChanged += AssociatedExtenders_CollectionChanged;
                }
            });
        }

        /// <summary>
        /// Handles only Add and Remove. Replace, Move and Reset actions neither attach nor detach
        /// extender handlers and send no message.
        /// </summary>
        private void AssociatedExtenders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    var addedIds = new List<string>();
                    foreach (var extender in e.NewItems)
                    {
                        var kvmExtender = (Protocol.Classes.Extender.BaseKvmExtender)extender;
                        kvmExtender.Connection += Extender_Connection;
                        kvmExtender.Disconnection += Extender_Disconnection;
                        kvmExtender.ActiveStatusChanged += Extender_ActiveStatusChanged;
                        kvmExtender.HealthStatusChanged += Extender_HealthStatusChanged;
                        kvmExtender.SettingChanged += Extender_SettingChanged;
                        // Only local extenders are checked. The main group and the video 1 group
                        // are tested separately, so one added extender can produce two
                        // MulticastLimitReached messages before the ExtendersAdded message.
                        if (!kvmExtender.IsRemote && kvmExtender.MulticastGroup != null && kvmExtender.MulticastGroup.CloseToEndaddress)
                        {
                            InformClients(new MulticastLimitReached() {
                                ExtenderId = kvmExtender.Id,
                                MulticastAddress = IpAddressArithmetics.ToUInt32(kvmExtender.MulticastGroup.McAddress),
                                NumberOfFreeAddresses =  MulticastGroup.GetNumberOfFreeMCGAddresses(kvmExtender.MulticastGroup.McAddress)
                            });
                        }
                        if (!kvmExtender.IsRemote && kvmExtender.MulticastGroupVideo1 != null && kvmExtender.MulticastGroupVideo1.CloseToEndaddress)
                        {
                            InformClients(new MulticastLimitReached()
                            {
                                ExtenderId = kvmExtender.Id,
                                MulticastAddress = IpAddressArithmetics.ToUInt32(kvmExtender.MulticastGroupVideo1.McAddress),
                                NumberOfFreeAddresses = MulticastGroup.GetNumberOfFreeMCGAddresses(kvmExtender.MulticastGroupVideo1.McAddress)
                            });
                        }
                        addedIds.Add(kvmExtender.Id);
                    }

                    // One message lists every extender of the batch. Adding three extenders at
                    // once gives a single message with three ids.
                    InformClients(new ExtendersAdded() { ExtenderIds = addedIds });
                    break;
                case NotifyCollectionChangedAction.Remove:
                    var removedIds = new List<string>();
                    foreach (var extender in e.OldItems)
                    {
                        var kvmExtender = (Protocol.Classes.Extender.BaseKvmExtender)extender;

                        // These unsubscriptions match the Add branch, so a removed extender stops
                        // producing messages. Removing an extender that was never added here is
                        // harmless, because removing a handler that was never attached does
                        // nothing.
                        kvmExtender.Connection -= Extender_Connection;
                        kvmExtender.Disconnection -= Extender_Disconnection;
                        kvmExtender.ActiveStatusChanged -= Extender_ActiveStatusChanged;
                        kvmExtender.HealthStatusChanged -= Extender_HealthStatusChanged;
                        kvmExtender.SettingChanged -= Extender_SettingChanged;
                        removedIds.Add(kvmExtender.Id);
                    }

                    InformClients(new ExtendersRemoved() { ExtenderIds = removedIds });
                    break;
            }
        }

        /// <summary>
        /// The sender is cast to BaseKvmExtender to read its Id. This relies on the event being
        /// raised by the extender itself.
        /// </summary>
        private void Extender_ActiveStatusChanged(object sender, EventArgs e)
        {
            InformClients(new ExtenderStatusChanged()
            {
                ExtenderId = ((Protocol.Classes.Extender.BaseKvmExtender)sender).Id
            });
        }

        private void Extender_SettingChanged(object sender, EventArgs e)
        {
            InformClients(new ExtenderSettings()
            {
                ExtenderId = ((Protocol.Classes.Extender.BaseKvmExtender)sender).Id
            });
        }

        /// <summary>
        /// Takes both ids from the event arguments, not from the sender, and converts them to text
        /// with ToString.
        /// </summary>
        private void Extender_Disconnection(object sender, LocalRemoteExtenderEventArgs e)
        {
            InformClients(new ExtendersDisconnected()
            {
                LocalExtenderId = e.localExtenderID.ToString(),
                RemoteExtenderId = e.remoteExtenderID.ToString()
            });
        }

        /// <summary>
        /// Built the same way as the disconnection message, with the ids taken from the event
        /// arguments.
        /// </summary>
        private void Extender_Connection(object sender, LocalRemoteExtenderEventArgs e)
        {
            InformClients(new ExtendersConnected()
            {
                LocalExtenderId = e.localExtenderID.ToString(),
                RemoteExtenderId = e.remoteExtenderID.ToString()
            });
        }

        /// <summary>
        /// Sends only the extender id; clients get no health details from this message.
        /// </summary>
        private void Extender_HealthStatusChanged(object sender, EventArgs e)
        {
            InformClients(new ExtenderHealthStatusChanged()
            {
                ExtenderId = ((Protocol.Classes.Extender.BaseKvmExtender)sender).Id
            });
        }

        /// <summary>
        /// Sends a message to all connected websocket clients
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        async Task SendAll(string message)
        {
            // ToArray takes a snapshot, so clients added or removed during the send do not disturb
            // the iteration.
            await Send(message, _clients.Values.ToArray());
        }

        /// <summary>
        /// Disconnects all connected websocket clients
        /// </summary>
        /// <returns></returns>
        private void DisconnectAllWebSockets()
        {
            // Removes every entry, so later broadcasts skip these sockets and their AddClient
            // calls later find nothing to remove. The sockets themselves are not closed by this
            // method.
            _clients.Clear();
        }

        /// <summary>
        /// Sends a message to the given clients, one send at a time on each socket (a websocket takes no parallel sends)
        /// </summary>
        /// <param name="message"></param>
        /// <param name="socketsToSendTo"></param>
        /// <returns></returns>
        async Task Send(string message, params WebSocket[] socketsToSendTo)
        {
            // Where is evaluated lazily, so each socket's state is checked only when its turn
            // comes in the loop.
            foreach (var socket in socketsToSendTo.Where(s=>s.State == WebSocketState.Open))
            {
                // The text is encoded as ASCII, so any character outside ASCII, such as "é", is
                // sent as "?".
                var messageBytes = Encoding.ASCII.GetBytes(message);
                var responseBuffer = new ArraySegment<byte>(messageBytes, 0, messageBytes.Length);
                // Creates a single-slot semaphore the first time a socket is used for sending, and
                // reuses it afterwards.
                var sendLock = _sendLocks.GetValue(socket, s => new SemaphoreSlim(1, 1));
                // Handlers can broadcast at the same time, and one socket accepts only one
                // outstanding send. The wait therefore puts concurrent messages to the same socket
                // in line.
                await sendLock.WaitAsync();
                try
                {
                    // Each message is sent as one complete text frame. Exceptions are swallowed,
                    // so one failing socket does not stop sends to the rest.
                    await socket.SendAsync(responseBuffer, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Released in finally, so a failed send does not leave the socket locked
                    // against later messages.
                    sendLock.Release();
                }
            }
        }

        /// <summary>
        /// Sends the webclient their assigned generated id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="socket"></param>
        /// <returns></returns>
        async Task SendClientTheirId(string id, WebSocket socket)
        {
            // The envelope's event is "id" and its data is the bare id string.
            var message = new SocketMessage<string>
            {
                Event = "id",
                Data = id
            };

            // Passes the single socket through the params array, so it gets the same open-state
            // check and locking as a broadcast.
            await Send(message.ToJson(), socket);
        }

        /// <summary>
        /// Generates a random id for a new webclient
        /// </summary>
        /// <returns></returns>
        string GenerateId()
        {
            // Random.Next(1, 1000) excludes its upper bound, so the candidates run from
            // "WebClient1" to "WebClient999". The loop keeps retrying while every one of those 999
            // ids is in use.
            string idStart = "WebClient";
            // A new Random is created on each call.
            Random random = new Random();
            string idCandidate = idStart + random.Next(1, 1000);
            while (_clients.ContainsKey(idCandidate))
                idCandidate = idStart + random.Next(1, 1000);

            return idCandidate;
        }

    }
}
