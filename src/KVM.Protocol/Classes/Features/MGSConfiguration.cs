/*
 * Keeps the mouse glide & switch configurations in a static in-memory list guarded by a lock,
 * mirrored in the database through SwitchingManagerContext. Add and delete change the list and,
 * when asked, the database; replace always changes both. LoadAllFromDatabase rebuilds the list,
 * relinking each stored monitor to its live extender. Readers get copies of the list, and
 * UpdateMGSConfiguredMonitor sends a configuration's monitors one at a time to an extender.
 */
using Database;
using KVM.Protocol.Classes.Extender;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DbConfiguration = Database.Model.MouseGlideSwitchConfiguration;
using DbVirtualMonitor = Database.Model.VirtualMonitor;

namespace KVM.Protocol.Classes.Features
{
    /// <summary>
    /// A mouse glide &amp; switch configuration: the monitors of several extenders arranged as one desktop.
    /// Each configuration has a multicast address from MgsMultiCastGroupStartAddress on.
    /// </summary>
    public class MGSConfiguration
    {
        /// <summary>
        /// Shared by all instances; every access below locks it, and readers work on copies from
        /// AllMGSConfigurations.
        /// </summary>
        private static readonly List<MGSConfiguration> Configurations = new List<MGSConfiguration>();

        /// <summary>
        /// Gets a new id and the lowest multicast address free at this moment; the configuration
        /// joins the list only through AddMGSConfiguration.
        /// </summary>
        public MGSConfiguration(string name) : this(Guid.NewGuid(), name, NextFreeAddress())
        {
        }

        /// <summary>
        /// Takes the id and address as given, as LoadAllFromDatabase does for stored entries.
        /// </summary>
        public MGSConfiguration(Guid id, string name, uint mgsMulticastAddress)
        {
            ID = id;
            Name = name;
            MgsMulticastAddress = mgsMulticastAddress;
        }

        public Guid ID { get; }
        public string Name { get; set; }
        public uint MgsMulticastAddress { get; }
        public List<VirtualMonitor> ConfiguredVirtualMonitors { get; } = new List<VirtualMonitor>();

        public static List<MGSConfiguration> AllMGSConfigurations
        {
            get
            {
                lock (Configurations)
                {
                    // A copy, so callers may enumerate it while other threads add or remove
                    // configurations.
                    return Configurations.ToList();
                }
            }
        }

        private static uint NextFreeAddress()
        {
            // Starts at the configured start address and steps up past addresses in use. Example:
            // with start and start+1 taken, it returns start+2; if the configuration at start+1 is
            // later deleted, that address is picked again.
            uint address = IpAddressArithmetics.ToUInt32(IPAddress.Parse(GlobalSettings.Current.MgsMultiCastGroupStartAddress));
            var used = AllMGSConfigurations.Select(c => c.MgsMulticastAddress).ToHashSet();
            while (used.Contains(address))
            {
                address++;
            }
            return address;
        }

        public static void AddMGSConfiguration(MGSConfiguration configuration, bool saveToDatabase)
        {
            lock (Configurations)
            {
                // Added to memory even when not saved. Unlike ReplaceMGSConfiguration, this
                // removes no existing entry with the same ID.
                Configurations.Add(configuration);
            }
            if (saveToDatabase)
            {
                using (var db = new SwitchingManagerContext())
                {
                    db.MouseGlideSwitchConfigurations.Add(ToDatabase(configuration, new DbConfiguration()));
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Puts the configuration in place of the one with its id, in memory and in the database.
        /// </summary>
        public static void ReplaceMGSConfiguration(MGSConfiguration configuration)
        {
            lock (Configurations)
            {
                // Removes every entry with this ID, so the list ends with exactly one for it
                // whether or not one existed.
                Configurations.RemoveAll(c => c.ID == configuration.ID);
                Configurations.Add(configuration);
            }
            using (var db = new SwitchingManagerContext())
            {
                // Monitors are loaded with the entry so that the old rows can be removed below.
                var saved = db.MouseGlideSwitchConfigurations.Include(c => c.VirtualMonitors).FirstOrDefault(c => c.Guid == configuration.ID);
                if (saved == null)
                {
                    db.MouseGlideSwitchConfigurations.Add(ToDatabase(configuration, new DbConfiguration()));
                }
                else
                {
                    // The old monitor rows are deleted and the collection emptied first because
                    // ToDatabase only appends; without this, the old and new monitors would both
                    // be stored.
                    db.VirtualMonitors.RemoveRange(saved.VirtualMonitors);
                    saved.VirtualMonitors.Clear();
                    ToDatabase(configuration, saved);
                }
                db.SaveChanges();
            }
        }

        public static void DeleteMGSConfiguration(MGSConfiguration configuration, bool fromDatabase)
        {
            lock (Configurations)
            {
                // List.Remove matches by reference here, since MGSConfiguration does not override
                // Equals, while the database delete matches by ID.
                Configurations.Remove(configuration);
            }
            if (fromDatabase)
            {
                using (var db = new SwitchingManagerContext())
                {
                    // Removes every stored entry with this ID, with its monitors loaded alongside;
                    // when nothing matches, nothing is deleted.
                    db.MouseGlideSwitchConfigurations.RemoveRange(db.MouseGlideSwitchConfigurations.Include(c => c.VirtualMonitors).Where(c => c.Guid == configuration.ID));
                    db.SaveChanges();
                }
            }
        }

        public static MGSConfiguration GetConfigurationByID(Guid id) => AllMGSConfigurations.FirstOrDefault(c => c.ID == id);

        public static MGSConfiguration GetMGSConfigurationByExtender(BaseKvmExtender extender)
        {
            // First configuration in list order that has a monitor of this extender; when several
            // do, the later ones are not returned.
            return AllMGSConfigurations.FirstOrDefault(c => c.ConfiguredVirtualMonitors.Any(m => m.ExtenderId == extender.ExtenderID.Value));
        }

        public static bool IsExtenderInConfig(BaseKvmExtender extender) => GetMGSConfigurationByExtender(extender) != null;

        /// <summary>
        /// Sends the extender every virtual monitor of the configuration (as inactive when deactivate; the configuration keeps its own).
        /// </summary>
        public static void UpdateMGSConfiguredMonitor(ulong extenderId, MGSConfiguration configuration, bool deactivate, bool apply)
        {
            // An extender unknown to the manager gets nothing.
            var extender = KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)extenderId);
            if (extender == null)
            {
                return;
            }
            // The loop index, not the monitor's id, goes out as the command's index, so list order
            // matters; LoadAllFromDatabase builds the list sorted by monitor id.
            for (int index = 0; index < configuration.ConfiguredVirtualMonitors.Count; index++)
            {
                var monitor = configuration.ConfiguredVirtualMonitors[index];
                // Every field is copied except active, which becomes 0.
                if (deactivate)
                {
                    monitor = new VirtualMonitor
                    {
                        id = monitor.id, active = 0, X = monitor.X, Y = monitor.Y, W = monitor.W, H = monitor.H, monitor_mac = monitor.monitor_mac,
                        usb_dst_ip = monitor.usb_dst_ip, HasUsb = monitor.HasUsb, Extender = monitor.Extender, ExtenderId = monitor.ExtenderId
                    };
                }
                // Sent directly through KvmProtocol, since the factory has already stamped the
                // device id; each monitor carries the configuration's multicast address.
                KvmProtocol.Send(extender.ExtenderID, extender.CommandFactory.MakeSetRequestMGSSetupCommand((uint)index, monitor, apply, configuration.MgsMulticastAddress), EnumCollection.UDPPort.SWITCHING_MANAGER_SEND_UNICAST);
            }
        }

        /// <summary>
        /// Rebuilds the configurations in memory from the database.
        /// </summary>
        public static void LoadAllFromDatabase()
        {
            using (var db = new SwitchingManagerContext())
            {
                // All entries are read before the list is cleared, so a failing query leaves the
                // current list in place.
                var saved = db.MouseGlideSwitchConfigurations.Include(c => c.VirtualMonitors).ToList();
                ClearAllConfigurations();
                foreach (var entry in saved)
                {
                    var configuration = new MGSConfiguration(entry.Guid, entry.Name, entry.MulticastAddress);
                    // Sorted by monitor id, so list positions follow the ids.
                    foreach (var monitor in entry.VirtualMonitors.OrderBy(m => m.MonitorId))
                    {
                        // This may be null when the extender is not associated. The monitor then
                        // has no live Extender and a USB address of 0, while its extender id and
                        // monitor_mac still come from the stored id. The cast also gives null for
                        // an extender that lacks IMouseGlideNSwitchExtender. Every loaded monitor
                        // starts active.
                        var extender = KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)monitor.ExtenderId);
                        configuration.ConfiguredVirtualMonitors.Add(new VirtualMonitor
                        {
                            id = monitor.MonitorId, active = 1, X = monitor.X, Y = monitor.Y, W = monitor.W, H = monitor.H, HasUsb = monitor.HasUsb,
                            ExtenderId = monitor.ExtenderId, Extender = extender as IMouseGlideNSwitchExtender,
                            monitor_mac = KvmProtocol.GetAddressfromID((ExtenderId)monitor.ExtenderId),
                            usb_dst_ip = extender == null ? 0 : KvmProtocol.GetAddressfromID(extender.UsbPartnerID)
                        });
                    }
                    // Each configuration goes in under its own lock, so a reader during the load
                    // may see only part of the set.
                    lock (Configurations)
                    {
                        Configurations.Add(configuration);
                    }
                }
            }
        }

        public static void ClearAllConfigurations()
        {
            lock (Configurations)
            {
                Configurations.Clear();
            }
        }

        /// <summary>
        /// Copies id, name and address and appends the monitors, keeping any monitors already on
        /// the entry, so an existing entry must be emptied first. active, monitor_mac and
        /// usb_dst_ip are not stored; LoadAllFromDatabase rebuilds them.
        /// </summary>
        private static DbConfiguration ToDatabase(MGSConfiguration configuration, DbConfiguration entry)
        {
            entry.Guid = configuration.ID;
            entry.Name = configuration.Name;
            entry.MulticastAddress = configuration.MgsMulticastAddress;
            entry.VirtualMonitors.AddRange(configuration.ConfiguredVirtualMonitors.Select(m => new DbVirtualMonitor
            {
                ExtenderId = m.ExtenderId, MonitorId = m.id, X = m.X, Y = m.Y, W = m.W, H = m.H, HasUsb = m.HasUsb
            }));
            return entry;
        }
    }

    /// <summary>
    /// One extender's monitor in a mouse glide &amp; switch configuration.
    /// </summary>
    public class VirtualMonitor
    {
        /// <summary>
        /// Read only while no live Extender is set.
        /// </summary>
        private ulong extenderId;

        public byte id { get; set; }
        public byte active { get; set; }
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public ushort W { get; set; }
        public ushort H { get; set; }
        public uint monitor_mac { get; set; }
        public uint usb_dst_ip { get; set; }
        public bool HasUsb { get; set; }

        /// <summary>
        /// Not serialized; the extender's id still comes through ExtenderId.
        /// </summary>
        [JsonIgnore]
        public IMouseGlideNSwitchExtender Extender { get; set; }

        public ulong ExtenderId
        {
            // A live extender's id wins over the stored one, so setting ExtenderId while Extender
            // is set shows no effect until Extender is cleared.
            get => Extender?.ExtenderID.Value ?? extenderId;
            set => extenderId = value;
        }
    }
}
