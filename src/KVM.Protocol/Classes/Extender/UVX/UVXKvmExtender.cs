using KVM.Protocol.ControlProtocolCommands.SetRequest;
using KVM.Protocol.PermissionSystem;
using System.Collections.Generic;
using System.Linq;

namespace KVM.Protocol.Classes.Extender.UVX
{
    /// <summary>
    /// A UVX extender; a UVX remote is multiview: it shows locals in windows (1, 2, …) beside its main connection.
    /// </summary>
    public abstract class BaseUVXKvmExtender : BaseKvmExtender, IMouseGlideNSwitchExtender, IMultiviewExtender
    {
        /// <summary>
        /// Maps each window number to the local shown there. Window 0 is never stored, because the
        /// main connection lives in VideoPartner.
        /// </summary>
        private readonly Dictionary<byte, BaseKvmExtender> windows = new Dictionary<byte, BaseKvmExtender>();

        /// <summary>
        /// The window the next connection fills; 0 is the main connection.
        /// </summary>
        public byte CurrentMvMonitorId { get; set; }

        protected override void ConnectTo(BaseKvmExtender local)
        {
            byte window = CurrentMvMonitorId;
            // The reset makes each window choice serve one connection; the next one goes to the
            // main connection unless a window is set again.
            CurrentMvMonitorId = 0;
            if (window == 0)
            {
                base.ConnectTo(local);
                return;
            }
            // A filled window is cleared first, without sending and without closing the session,
            // since a new connection follows at once.
            DisconnectMvMonitor(false, window, false);
            windows[window] = local;
            local.MulticastGroup?.PassiveExtenders.Add(this);
            // This is 0 when the local has no multicast group.
            uint video = local.MulticastGroup == null ? 0 : KvmProtocol.ToUInt32(local.MulticastGroup.McAddress);
            Send(new SetRequestMvcSetupCommand { Id = window, VideoIp = video, UsbIp = KvmProtocol.GetAddressfromID(local.ExtenderID), PartnerID = local.ExtenderID.Value });
            Session.Connected(this, local);
            OnConnection(local);
        }

        /// <summary>
        /// Closes one window; the session closes with the last connection.
        /// </summary>
        public void DisconnectMvMonitor(bool send, byte monitorId, bool closeSession)
        {
            if (!windows.Remove(monitorId, out var local))
            {
                return;
            }
            local.MulticastGroup?.PassiveExtenders.Remove(this);
            if (send)
            {
                Send(new SetRequestMvcSetupCommand { Id = monitorId });
            }
            // The session closes only when no window and no main connection remain.
            if (closeSession && windows.Count == 0 && VideoPartner == null)
            {
                Session.Closed(this, "Disconnected");
            }
            OnDisconnection(local);
        }

        public void DisconnectAllMvMonitors(bool send)
        {
            // The keys are copied because DisconnectMvMonitor removes entries from the dictionary.
            foreach (byte window in windows.Keys.ToList())
            {
                DisconnectMvMonitor(send, window, true);
            }
            // The main connection goes last, and it closes its own session if it had one.
            Disconnect(send, false);
        }
    }

    public class UVXKvmExtender : BaseUVXKvmExtender
    {
    }

    /// <summary>
    /// The type of a UVX setting's value.
    /// </summary>
    public enum UvxGeneralSettingsDataType : uint
    {
        Bool = 0,
        Int = 1,
        String = 2,
        Array = 3
    }
}
