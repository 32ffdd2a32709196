/*
 * Models one KVM extender: it holds what status responses report, raises change and connection
 * events, and sends control commands to the device by unicast through Send. Connecting is driven
 * from the remote side. DoConnect sorts the pair, ConnectTo records the partners, and Join points
 * each enabled channel of the local at the remote, using the local's multicast group for video
 * where one exists. Disconnect undoes this through Leave and closes the session, and a local
 * disconnects every remote whose video partner it is. Firmware goes out in pieces on a background
 * task, and UpdateStatus and UpdateInfoMessage track its progress.
 */
using KVM.Protocol.Classes.Extender.FlexLine;
using KVM.Protocol.Classes.Extender.MC_Scalable.MC;
using KVM.Protocol.Classes.Extender.MC_Scalable.Scalable;
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.ControlProtocolCommands.Response;
using KVM.Protocol.ControlProtocolCommands.SetRequest;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.EventArguments;
using KVM.Protocol.PermissionSystem;
using KVM.Protocol.Update;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace KVM.Protocol.Classes.Extender
{
    /// <summary>
    /// An extender: a local unit at a computer or a remote unit at a console.
    /// The hardware code names the family (bits 16-23), the variant (bits 8-15) and a remote unit (bit 0).
    /// </summary>
    public abstract class BaseKvmExtender : IKvmExtender, INotifyPropertyChanged
    {
        /// <summary>
        /// Bytes per SetRequestUpdateDataCommand in Transfer; the last piece of a file may be
        /// shorter.
        /// </summary>
        private const int UpdatePieceSize = 1024;
        private string name;
        private uint hardware;
        private AccessModes accessMode;
        private uint unlockCode;

        protected BaseKvmExtender()
        {
            // The factory keeps this instance and reads ExtenderID each time it makes a command,
            // so commands made after the id is assigned carry it.
            CommandFactory = new CommandFactory(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<LocalRemoteExtenderEventArgs> Connection;
        public event EventHandler<LocalRemoteExtenderEventArgs> Disconnection;
        public event EventHandler ActiveStatusChanged;
        public event EventHandler HealthStatusChanged;
        public event EventHandler SettingChanged;

        /// <summary>
        /// Decimal text of ExtenderID.Value, read fresh on every access, so it follows any
        /// reassignment of ExtenderID.
        /// </summary>
        public string Id => ExtenderID.Value.ToString();
        public ExtenderId ExtenderID { get; set; }

        /// <summary>
        /// Setting the name sends it to the extender.
        /// </summary>
        public string Name
        {
            get => name;
            set
            {
                // SetName ignores null, empty or unchanged values, but the request below is sent
                // on every assignment, so assigning the current name still reaches the device.
                SetName(value);
                Send(new SetRequestNameCommand { Name = value });
            }
        }

        public uint Hardware
        {
            get => hardware;
            set
            {
                // PropertyChanged fires only on a real change; UpdateFromStatus reassigns the
                // device type on every status, so this keeps repeated statuses silent.
                if (hardware != value)
                {
                    hardware = value;
                    OnPropertyChanged();
                }
            }
        }

        public AccessModes AccessMode
        {
            get => accessMode;
            set
            {
                // Unlike Hardware, a changed access mode also raises SettingChanged, as a changed
                // name does.
                if (accessMode != value)
                {
                    accessMode = value;
                    OnPropertyChanged();
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Channel flags: by default video, USB HID and audio are on and the others are off. Join
        /// reads them on the local, InputFor reads the video ones on the remote, and ConnectTo
        /// links USB partners only when a USB flag is on.
        /// </summary>
        public bool ConnectChanelVideo { get; set; } = true;
        public bool ConnectChanelVideo1 { get; set; }
        public bool ConnectChanelUSBHID { get; set; } = true;
        public bool ConnectChanelUSB2 { get; set; }
        public bool ConnectChanelAudio { get; set; } = true;
        public bool ConnectChanelSerial { get; set; }
        public bool USBHIDMode { get; set; } = true;

        /// <summary>
        /// Sends a licence unlock code to the extender.
        /// </summary>
        public uint UnlockCode
        {
            get => unlockCode;
            set
            {
                // There is no change check: every assignment, even of the current code, sends the
                // code again.
                unlockCode = value;
                Send(new SetRequestUnlockCodeCommand { UnlockCode = value });
            }
        }

        public bool IsRemote => (Hardware & 1) == 1;
        public bool IsFlexline => this is BaseFlexKvmExtender;
        public bool IsMCFiber => this is MCKvmExtender;
        public bool IsSCFiber => this is SCKvmExtender;
        public bool IsUvx => this is BaseUVXKvmExtender;
        /// <summary>
        /// Only a remote that implements IMultiviewExtender qualifies, so a UVX local gives false.
        /// </summary>
        public bool IsMultiviewSupported => IsRemote && this is IMultiviewExtender;
        public bool Active { get; private set; }
        internal DateTime LastSeen { get; private set; }

        /// <summary>
        /// Derived from Hardware on every read, so it follows the latest device type a status
        /// reported.
        /// </summary>
        public ProductType ProductType => KvmExtenderManager.GetProductType(Hardware);

        public MultiheadGroup MultiheadGroup { get; set; }
        public MulticastGroup MulticastGroup { get; internal set; }
        public MulticastGroup MulticastGroupVideo1 { get; internal set; }
        public IKvmExtender VideoPartner { get; protected set; }
        public ExtenderId UsbPartnerID { get; protected set; }
        public string LoggedInUser { get; internal set; }
        public ushort VideoWidth { get; private set; }
        public ushort VideoHeight { get; private set; }
        public CommandFactory CommandFactory { get; }

        public uint FirmwareVersion { get; private set; }
        public string FirmwareVersionFormatted => FormatVersion(FirmwareVersion);
        /// <summary>
        /// The firmware the extender holds but does not run yet.
        /// </summary>
        public uint SavedVersion { get; private set; }
        /// <summary>
        /// The progress of a running update; null when none runs.
        /// </summary>
        public string UpdateInfoMessage { get; private set; }
        public UpdateStatus UpdateStatus { get; private set; }

        /// <summary>
        /// Bits 31-24 give the major part, bits 23-12 the minor part, bits 11-1 the build, and bit
        /// 0 marks a test build. Example: 0x01002006 gives "1.2.3", because the trailing space is
        /// trimmed, and 0x01002007 gives "1.2.3 Test".
        /// </summary>
        private static string FormatVersion(uint version)
        {
            return $"{version >> 24}.{(version >> 12) & 0xFFF}.{(version >> 1) & 0x7FF} {((version & 0x1) == 1 ? "Test" : "")}".TrimEnd();
        }

        internal void UpdateFromStatus(ResponseStatusCommand status)
        {
            // A device type of 0 leaves the known hardware code in place.
            if (status.DeviceType != 0)
            {
                Hardware = status.DeviceType;
            }
            // An empty name in the status keeps the current one; a changed one raises
            // PropertyChanged and SettingChanged without sending anything back.
            SetName(status.Name);
            FirmwareVersion = status.FirmwareVersion;
            SavedVersion = status.SavedVersion;
            VideoWidth = status.VideoWidth;
            VideoHeight = status.VideoHeight;
            // Local clock time of the latest status.
            LastSeen = DateTime.Now;
            // Only the first status after inactivity raises ActiveStatusChanged.
            SetActive(true);
        }

        /// <summary>
        /// Raises ActiveStatusChanged only on a transition; repeated calls with the same value are
        /// silent.
        /// </summary>
        internal void SetActive(bool active)
        {
            if (Active != active)
            {
                Active = active;
                ActiveStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Updates the field without sending; the Name setter adds the send. Null or empty values
        /// are dropped, so a name can never be cleared this way.
        /// </summary>
        private void SetName(string value)
        {
            if (!string.IsNullOrEmpty(value) && name != value)
            {
                name = value;
                OnPropertyChanged(nameof(Name));
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stamps the command with this extender's id and sends it by unicast on the switching
        /// manager port; the result is whatever KvmProtocol.Send reports.
        /// </summary>
        internal bool Send(ControlCommand command)
        {
            command.DeviceID = ExtenderID.Value;
            return KvmProtocol.Send(ExtenderID, command, UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
        }

        public bool Reboot()
        {
            return Send(new SetRequestRebootCommand());
        }

        public void SendNotifyLedCommand(bool blinking)
        {
            Send(new SetRequestNotifyLedCommand { Blink = blinking });
        }

        /// <summary>
        /// Connects a local and a remote extender (this and the other, either way round) on the local's channels.
        /// </summary>
        public void DoConnect(BaseKvmExtender other)
        {
            // Sorts the pair by IsRemote so either one may be the caller. Nothing happens when
            // other is null, or when both are locals or both are remotes. For two remotes, local
            // becomes other, which fails the !local.IsRemote check.
            BaseKvmExtender local = IsRemote ? other : this;
            BaseKvmExtender remote = IsRemote ? this : other;
            if (local != null && remote != null && !local.IsRemote && remote.IsRemote)
            {
                remote.ConnectTo(local);
            }
        }

        /// <summary>
        /// On a remote: takes the local's channels (a switch when it had another partner).
        /// </summary>
        protected virtual void ConnectTo(BaseKvmExtender local)
        {
            // A remote already linked to a different local leaves that local's groups first;
            // reconnecting to the same local skips this and keeps the USB partner.
            if (VideoPartner is BaseKvmExtender old && old != local)
            {
                Leave(old);
                UsbPartnerID = default;
            }
            VideoPartner = local;
            // The partner link is set both ways; Leave and Disconnect later check it to find the
            // pair.
            local.VideoPartner = this;
            // USB partners are linked only when the local has a USB channel on. Otherwise the
            // remote keeps its earlier UsbPartnerID, which is cleared above on a switch.
            if (local.ConnectChanelUSBHID || local.ConnectChanelUSB2)
            {
                UsbPartnerID = local.ExtenderID;
                local.UsbPartnerID = ExtenderID;
            }
            // Join runs after the partners are set, then the session opens and Connection is
            // raised last, so handlers see the finished link.
            Join(local);
            Session.Connected(this, local);
            OnConnection(local);
        }

        protected void OnConnection(BaseKvmExtender local)
        {
            Connection?.Invoke(this, new LocalRemoteExtenderEventArgs { localExtenderID = local.ExtenderID.Value, remoteExtenderID = ExtenderID.Value });
        }

        /// <summary>
        /// Joins the local's multicast groups and tells both extenders their new partner on each channel.
        /// </summary>
        protected void Join(BaseKvmExtender local)
        {
            // Both unicast addresses are derived from the ids; the remote's address is used only
            // for channels without a multicast group.
            uint localAddress = KvmProtocol.GetAddressfromID(local.ExtenderID);
            uint remoteAddress = KvmProtocol.GetAddressfromID(ExtenderID);
            foreach (var (channel, on) in local.Channels())
            {
                if (!on)
                {
                    continue;
                }
                // Only the two video channels can use a multicast group, and only when the local
                // has one; USB, audio and serial always go unicast.
                MulticastGroup group = channel == DestinationChannel.Video ? local.MulticastGroup : channel == DestinationChannel.Video1 ? local.MulticastGroupVideo1 : null;
                group?.PassiveExtenders.Add(this);
                uint address = group != null ? KvmProtocol.ToUInt32(group.McAddress) : localAddress;
                // The remote is told where to receive on the matching input, with the local as
                // partner.
                Send(new SetRequestDestinationCommand { Channel = InputFor(channel), DestinationIP = address, PartnerID = local.ExtenderID.Value });
                // For multicast the local already sends to the group, so only unicast channels
                // also point the local at the remote's address. Example: with video and USB HID on
                // and a video group, the remote gets two requests and the local gets one, for USB
                // HID.
                if (group == null)
                {
                    local.Send(new SetRequestDestinationCommand { Channel = channel, DestinationIP = remoteAddress, PartnerID = ExtenderID.Value });
                }
            }
        }

        /// <summary>
        /// The remote's video input for a local's video output: crossed when the remote takes only the other one.
        /// </summary>
        private DestinationChannel InputFor(DestinationChannel output)
        {
            // Example: the local sends on Video and the remote has only Video1 on, so the remote
            // receives on Video1. When both or neither of the remote's video flags are on, the
            // channel is kept.
            if (output == DestinationChannel.Video && ConnectChanelVideo1 && !ConnectChanelVideo)
            {
                return DestinationChannel.Video1;
            }
            if (output == DestinationChannel.Video1 && ConnectChanelVideo && !ConnectChanelVideo1)
            {
                return DestinationChannel.Video;
            }
            return output;
        }

        /// <summary>
        /// Removes this remote from the local's groups. The local's partner fields are cleared only
        /// if they still point at this remote, so a local already taken by another remote is left
        /// alone.
        /// </summary>
        protected void Leave(BaseKvmExtender local)
        {
            local.MulticastGroup?.PassiveExtenders.Remove(this);
            local.MulticastGroupVideo1?.PassiveExtenders.Remove(this);
            if (local.VideoPartner == this)
            {
                local.VideoPartner = null;
                local.UsbPartnerID = default;
            }
        }

        /// <summary>
        /// The order here is the order in which Join sends its requests.
        /// </summary>
        private (DestinationChannel, bool)[] Channels() => new[]
        {
            (DestinationChannel.Video, ConnectChanelVideo), (DestinationChannel.Video1, ConnectChanelVideo1),
            (DestinationChannel.UsbHid, ConnectChanelUSBHID), (DestinationChannel.Usb2, ConnectChanelUSB2),
            (DestinationChannel.Audio, ConnectChanelAudio), (DestinationChannel.Serial, ConnectChanelSerial)
        };

        /// <summary>
        /// Disconnects a remote from its local (a local: every remote connected to it) and closes the session.
        /// </summary>
        public virtual void Disconnect(bool send, bool forMgs)
        {
            // A local delegates to each remote that has it as video partner and then returns; it
            // closes no session itself.
            if (!IsRemote)
            {
                // ToList collects the matches before any remote clears its VideoPartner.
                foreach (var remote in KvmProtocol.ExtenderManager.AssociatedExtenders.Where(e => e.VideoPartner == this).ToList())
                {
                    remote.Disconnect(send, forMgs);
                }
                return;
            }
            // A remote without a partner returns without sending, closing a session or raising
            // Disconnection.
            if (VideoPartner is not BaseKvmExtender local)
            {
                return;
            }
            Leave(local);
            VideoPartner = null;
            UsbPartnerID = default;
            // With send false only the in-memory links, the session and the event change; the
            // device itself is not told.
            if (send)
            {
                Send(new SetRequestDestinationCommand { Channel = DestinationChannel.Unknown });
            }
            // forMgs only selects the reason recorded with the closed session.
            Session.Closed(this, forMgs ? "Mouse glide & switch setup" : "Disconnected");
            OnDisconnection(local);
        }

        protected void OnDisconnection(BaseKvmExtender local)
        {
            Disconnection?.Invoke(this, new LocalRemoteExtenderEventArgs { localExtenderID = local.ExtenderID.Value, remoteExtenderID = ExtenderID.Value });
        }

        /// <summary>
        /// An activation of the firmware the extender holds.
        /// </summary>
        public BaseKvmUpdate CreateKvmUpdate()
        {
            // With no file given, Transfer sends no pieces if Data is null or empty, only the
            // finish command.
            return new KvmUpdate();
        }

        public BaseKvmUpdate CreateKvmUpdate(string file)
        {
            return new KvmUpdate(file);
        }

        public void StartUpdate(BaseKvmUpdate update, int updateRequest)
        {
            // Every request other than SendUpdate activates the firmware after sending. The task
            // is not awaited, so this returns while the transfer runs.
            Transfer(update, updateRequest != (int)UpdateRequest.SendUpdate);
        }

        public void StartLocalUpdate(BaseKvmUpdate update, bool activate)
        {
            // Same as StartUpdate with the activate flag given directly; the task is also not
            // awaited here.
            Transfer(update, activate);
        }

        /// <summary>
        /// Sends the firmware in pieces (none for an activation), then ends the transfer.
        /// </summary>
        protected Task Transfer(BaseKvmUpdate update, bool activate)
        {
            // Set before the task starts, so a caller reading UpdateStatus right after sees
            // Transferring.
            UpdateStatus = UpdateStatus.Transferring;
            UpdateInfoMessage = "Transfer started";
            return Task.Run(() =>
            {
                // Null data counts as empty: the loop is skipped, which also avoids a division by
                // zero in the progress text.
                byte[] data = update.Data ?? Array.Empty<byte>();
                bool sent = true;
                // Example: 2500 bytes go out at offsets 0, 1024 and 2048, in pieces of 1024, 1024
                // and 452 bytes.
                for (int offset = 0; offset < data.Length; offset += UpdatePieceSize)
                {
                    byte[] piece = data[offset..Math.Min(offset + UpdatePieceSize, data.Length)];
                    // A failed piece does not stop the loop; &= only remembers that a send failed.
                    sent &= Send(new SetRequestUpdateDataCommand { Offset = (uint)offset, Total = (uint)data.Length, Data = piece });
                    // Integer percentage of bytes sent so far; for the 2500-byte example it reads
                    // 40, then 81, then 100.
                    UpdateInfoMessage = $"Transferring {100 * (offset + piece.Length) / data.Length}%";
                    // A short pause between pieces paces the sends.
                    Thread.Sleep(1);
                }
                // The finish command is sent even after a failed piece, and its own result also
                // counts.
                sent &= Send(new SetRequestUpdateFinishCommand { Activate = activate });
                // The status is Failed if any send failed, otherwise Activated or Saved according
                // to activate.
                UpdateStatus = !sent ? UpdateStatus.Failed : activate ? UpdateStatus.Activated : UpdateStatus.Saved;
                UpdateInfoMessage = null;
            });
        }
    }
}
