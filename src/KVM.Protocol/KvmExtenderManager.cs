/*
 * Talks to the extenders over UDP and keeps the list of known ones up to date. Start binds a
 * socket on the chosen interface's receive port, starts the Receive loop and starts a timer that
 * runs Tick. Tick broadcasts a status request and deactivates silent extenders. Receive parses
 * each datagram and passes it to Handle, which records the sender's address, may create and add
 * extenders, and queues commands in advanced mode. Adding or removing extenders runs
 * AssignMulticastGroups through the collection event. Send and GetAddress depend on the addresses
 * Handle has recorded, so nothing can be sent before Start or before the extender has sent
 * something.
 */
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.FlexLine;
using KVM.Protocol.Classes.Extender.GateWay2Go;
using KVM.Protocol.Classes.Extender.MC_Scalable.MC;
using KVM.Protocol.Classes.Extender.MC_Scalable.Scalable;
using KVM.Protocol.Classes.Extender.MX;
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.ControlProtocolCommands.GetRequest;
using KVM.Protocol.ControlProtocolCommands.InformRequest;
using KVM.Protocol.ControlProtocolCommands.Response;
using KVM.Protocol.EnumCollection;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace KVM.Protocol
{
    /// <summary>
    /// Keeps the associated extenders: asks them for their status by a directed broadcast on the chosen interface,
    /// adds unknown ones that answer (ExtenderAutoAdd), and marks one inactive after ExtenderTTL seconds without an answer.
    /// </summary>
    public class KvmExtenderManager : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(KvmExtenderManager));
        /// <summary>
        /// Maps an extender ID value to the IP of its latest response or inform request. Only
        /// Handle writes it, and Send and GetAddress read it.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, IPAddress> addresses = new ConcurrentDictionary<ulong, IPAddress>();
        private UdpClient client;
        private Timer timer;
        private IPAddress broadcast;

        public KvmExtenderManager()
        {
            // Subscribed here so that every add or remove, including an auto-add done by Handle on
            // the receive thread, assigns or releases multicast groups.
            AssociatedExtenders.CollectionChanged += AssignMulticastGroups;
        }

        public static ScenarioManager ScenarioManager { get; } = new ScenarioManager();

        public ObservableCollection<BaseKvmExtender> AssociatedExtenders { get; } = new ObservableCollection<BaseKvmExtender>();

        /// <summary>
        /// The inform requests received while APIAdvancedMode is on (taken out one at a time as they are forwarded).
        /// </summary>
        public ConcurrentQueue<InformRequestBaseCommand> InformRequestForwardList { get; } = new ConcurrentQueue<InformRequestBaseCommand>();

        /// <summary>
        /// The responses received while APIAdvancedMode is on (taken out one at a time as they are forwarded).
        /// </summary>
        public ConcurrentQueue<ResponseBaseCommand> ResponseForwardList { get; } = new ConcurrentQueue<ResponseBaseCommand>();

        /// <summary>
        /// Opens the socket on the chosen interface and starts the status broadcasts.
        /// </summary>
        public void Start()
        {
            var (address, broadcastAddress) = UDPWraper.GetChosenAddress();
            broadcast = broadcastAddress;
            // EnableBroadcast lets BroadcastStatusRequest send to the directed broadcast address
            // from this socket.
            client = new UdpClient(new IPEndPoint(address, (int)UDPPort.SWITCHING_MANAGER_RECEIVE)) { EnableBroadcast = true };
            _logger.Info($"Extender manager on {address}, status broadcasts to {broadcast}");
            // The loop runs on the thread pool until client is null or disposed.
            Task.Run(Receive);
            // A due time of 0 sends the first broadcast at once. The period is in milliseconds and
            // is clamped to at least one second: a setting of 0 gives 1000 ms, and 5 gives 5000
            // ms.
            timer = new Timer(_ => Tick(), null, 0, Math.Max(1, GlobalSettings.Current.ExtenderTTLTimerIntervall) * 1000);
        }

        public void Dispose()
        {
            timer?.Dispose();
            client?.Dispose();
            // Setting client to null stops the Receive loop at its next check and makes Send
            // return false and BroadcastStatusRequest do nothing.
            client = null;
        }

        public BaseKvmExtender GetAssociatedExtender(ExtenderId id)
        {
            // Matches on the ID value rather than the ExtenderId instance. It returns the first
            // match, or null when none matches.
            return AssociatedExtenders.FirstOrDefault(e => e.ExtenderID.Value == id.Value);
        }

        public void BroadcastStatusRequest()
        {
            // Extenders listen on the send port and answer to the receive port this socket is
            // bound to. Before Start this does nothing.
            client?.Send(new GetRequestStatusCommand().ToBytes(), new IPEndPoint(broadcast, (int)UDPPort.SWITCHING_MANAGER_SEND_UNICAST));
        }

        public List<MulticastGroup> GetMCGroup() => MulticastGroup.All;

        /// <summary>
        /// Returns false when the manager is not started or the extender has never sent a packet.
        /// True only means the datagram was given to the socket.
        /// </summary>
        internal bool Send(ExtenderId id, ITransceiveable command, UDPPort port)
        {
            if (client == null || !addresses.TryGetValue(id.Value, out var address))
            {
                return false;
            }
            client.Send(command.ToBytes(), new IPEndPoint(address, (int)port));
            return true;
        }

        internal IPAddress GetAddress(ExtenderId id) => addresses.TryGetValue(id.Value, out var address) ? address : null;

        /// <summary>
        /// The class of the family a hardware code names.
        /// </summary>
        public static Type GetExtenderType(uint hardware)
        {
            // Bit 0 marks a remote. It only decides the class for family 0x66.
            bool remote = (hardware & 1) == 1;
            // The family is bits 16 to 23. For example, 0x00660001 gives 0x66 with bit 0 set, so
            // MXKvmRemoteExtender, while 0x00660000 gives MXKvmLocalExtender. Unlisted families
            // fall back to BaseEasyKvmExtender.
            return ((hardware >> 16) & 0xFF) switch
            {
                0x61 => typeof(BaseFlexKvmExtender),
                0x62 => typeof(BaseGateway2Go),
                0x64 => typeof(MCKvmExtender),
                0x65 => typeof(SCKvmExtender),
                0x66 => remote ? typeof(MXKvmRemoteExtender) : typeof(MXKvmLocalExtender),
                0x67 => typeof(UVXKvmExtender),
                _ => typeof(BaseEasyKvmExtender)
            };
        }

        internal static ProductType GetProductType(uint hardware)
        {
            // Uses the same family byte as GetExtenderType. For an unlisted family, bits 8 to 15
            // choose the variant: 0x00000100 gives KVM_EXTENDER_PLUS, and 0x00000300 gives
            // KVM_EXTENDER_EASY.
            return ((hardware >> 16) & 0xFF) switch
            {
                0x61 => ProductType.KVM_EXTENDER_FLEXLINE,
                0x62 => ProductType.KVM_GATEWAY2GO,
                0x64 => ProductType.KVM_EXTENDER_MC_FIBER,
                0x65 => ProductType.KVM_EXTENDER_SC_FIBER,
                0x66 => ProductType.KVM_EXTENDER_MX,
                0x67 => ProductType.KVM_EXTENDER_UVX,
                _ => ((hardware >> 8) & 0xFF) switch
                {
                    0x01 => ProductType.KVM_EXTENDER_PLUS,
                    0x02 => ProductType.KVM_EXTENDER_96W,
                    _ => ProductType.KVM_EXTENDER_EASY
                }
            };
        }

        /// <summary>
        /// Each local extender sends its video channels to multicast groups of its own.
        /// </summary>
        private void AssignMulticastGroups(object sender, NotifyCollectionChangedEventArgs e)
        {
            // NewItems and OldItems are null for events that carry no items, hence the empty
            // fallbacks.
            foreach (BaseKvmExtender extender in e.NewItems ?? new List<BaseKvmExtender>())
            {
                // Only locals get groups, one for the main video and one for Video1. An extender
                // that already has a group keeps it.
                if (!extender.IsRemote && extender.MulticastGroup == null)
                {
                    extender.MulticastGroup = MulticastGroup.Create(extender);
                    extender.MulticastGroupVideo1 = MulticastGroup.Create(extender);
                }
            }
            foreach (BaseKvmExtender extender in e.OldItems ?? new List<BaseKvmExtender>())
            {
                // Runs for every removed item, remotes included, whose groups are null. A Replace
                // passes both lists, so the old item is released and the new one gets groups.
                MulticastGroup.Release(extender.MulticastGroup);
                MulticastGroup.Release(extender.MulticastGroupVideo1);
            }
        }

        private void Tick()
        {
            try
            {
                BroadcastStatusRequest();
                // A snapshot, because Handle may add extenders on the receive thread while this
                // runs, and changing the collection during enumeration would throw.
                foreach (var extender in AssociatedExtenders.ToList())
                {
                    // Only active extenders are checked, so SetActive(false) is called once per
                    // lapse. With a TTL of 30 and a last answer 31 s ago, the extender becomes
                    // inactive. Nothing here reactivates it.
                    if (extender.Active && (DateTime.Now - extender.LastSeen).TotalSeconds > GlobalSettings.Current.ExtenderTTL)
                    {
                        extender.SetActive(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from leaving the timer callback unhandled on
                // the thread pool.
                _logger.Error("Status broadcast failed", ex);
            }
        }

        private async Task Receive()
        {
            while (client != null)
            {
                try
                {
                    var received = await client.ReceiveAsync();
                    // The sender's address comes from the datagram, not from its contents.
                    Handle(ControlCommand.Parse(received.Buffer), received.RemoteEndPoint.Address);
                }
                catch (ObjectDisposedException)
                {
                    // Disposal of the socket ends the loop.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other error is logged and the loop keeps receiving.
                    _logger.Error("Error in a packet from an extender", ex);
                }
            }
        }

        private void Handle(ControlCommand command, IPAddress from)
        {
            // Anything other than a response or an inform request is dropped before its address is
            // recorded.
            if (command is not (ResponseBaseCommand or InformRequestBaseCommand))
            {
                return;
            }
            // Overwritten on every packet, so an extender that changes its IP is followed.
            addresses[command.DeviceID] = from;
            var extender = GetAssociatedExtender((ExtenderId)command.DeviceID);
            switch (command)
            {
                case ResponseStatusCommand status:
                    // Auto-add builds the class chosen from DeviceType. It fills the extender from
                    // the status before Add, so the collection event already sees IsRemote. The
                    // next line applies the status again.
                    if (extender == null && GlobalSettings.Current.ExtenderAutoAdd)
                    {
                        extender = (BaseKvmExtender)Activator.CreateInstance(GetExtenderType(status.DeviceType));
                        extender.ExtenderID = (ExtenderId)status.DeviceID;
                        extender.UpdateFromStatus(status);
                        AssociatedExtenders.Add(extender);
                    }
                    extender?.UpdateFromStatus(status);
                    (extender as SCKvmExtender)?.UpdateConfigurations(status.ScalableConfigurations);
                    break;
                // A login is stored only for an extender already in the list.
                case ResponseSetRequestLoginCommand login when extender != null:
                    extender.LoggedInUser = login.User;
                    break;
                case ResponseGetRequestMgsSetup mgs:
                    // Stays null when the extender is unknown or does not implement
                    // IMouseGlideNSwitchExtender.
                    mgs.VirtualMonitor.Extender = extender as IMouseGlideNSwitchExtender;
                    break;
            }
            // Every command that got past the filter is queued, and the queues grow until a
            // consumer takes items out.
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                if (command is ResponseBaseCommand response)
                {
                    ResponseForwardList.Enqueue(response);
                }
                else
                {
                    // This cast holds because the filter above lets only the two kinds through.
                    InformRequestForwardList.Enqueue((InformRequestBaseCommand)command);
                }
            }
        }
    }
}
