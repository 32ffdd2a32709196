using Database;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.EventArguments;
using KVM.Protocol.PermissionSystem;
using System;

namespace KVM.Protocol
{
    /// <summary>
    /// The entry to the extender protocol: settings, database location and the extender manager.
    /// </summary>
    public static class KvmProtocol
    {
        /// <summary>
        /// Raised when this manager becomes or stops being the active one of a redundant pair (needs the redundancy licence).
        /// </summary>
        public static event EventHandler<ApiRedundancyChangedEventArgs> RedundancyStatusChanged;

        /// <summary>
        /// The extender manager; null until started.
        /// </summary>
        public static KvmExtenderManager ExtenderManager { get; private set; }

        /// <summary>
        /// Loads the settings from the settings folder, creates the database there when missing
        /// and makes a new extender manager (its network starts with KvmExtenderManager.Start).
        /// </summary>
        public static void Init(string settingsFolder)
        {
            // Closes any previous manager's socket before settings and state are replaced.
            Stop();
            GlobalSettings.Load(settingsFolder);
            // Load must run first, since the database lives in the settings folder.
            SwitchingManagerContext.DatabasePath = GlobalSettings.GetSettingsFilePath(SwitchingManagerContext.FileName);
            using (var db = new SwitchingManagerContext())
            {
                db.Database.EnsureCreated();
            }
            // Clears runtime state so a second Init starts empty.
            Authority.Clear();
            Session.Clear();
            MulticastGroup.Clear();
            MultiheadGroup.ClearAllConfigurations();
            MGSConfiguration.ClearAllConfigurations();
            VirtualMachineManager.CreateVMs();
            // Made last; its network does not start here.
            ExtenderManager = new KvmExtenderManager();
        }

        public static void Stop()
        {
            ExtenderManager?.Dispose();
            ExtenderManager = null;
        }

        /// <summary>
        /// Sends the command to the extender at the address it answered from; false when that is not known.
        /// </summary>
        public static bool Send(ExtenderId extenderId, ITransceiveable command, UDPPort port)
        {
            // Returns false as well when there is no manager.
            return ExtenderManager?.Send(extenderId, command, port) ?? false;
        }

        /// <summary>
        /// The extender's IPv4 address (its bytes read as a little endian number); 0 when not known.
        /// </summary>
        public static uint GetAddressfromID(ExtenderId extenderId)
        {
            var address = ExtenderManager?.GetAddress(extenderId);
            // An unknown extender gives 0.
            return address == null ? 0 : ToUInt32(address);
        }

        /// <summary>
        /// An address as the extenders take it: its bytes read as a little endian number.
        /// </summary>
        internal static uint ToUInt32(System.Net.IPAddress address)
        {
            return BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        }
    }

    /// <summary>
    /// The link between the two managers of a redundant pair (needs the redundancy licence).
    /// </summary>
    public static class InterMangerCom
    {
        public static event EventHandler<ApiRedundancyChangedEventArgs> RedundancyStatusChanged;
    }
}
