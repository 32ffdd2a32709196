/*
 * Entity Framework Core entities for the switching manager database. Users and groups relate
 * many-to-many, and each group lists its permitted extenders. Extenders carry their
 * connect-channel settings, multihead groups hold indexed members, mouse glide & switch
 * configurations hold virtual monitors, and scenarios hold saved connections. Collection
 * navigations start as empty lists, so a new entity can be filled without a null check.
 */
using System;
using System.Collections.Generic;

namespace Database.Model
{
    public class User
    {
        /// <summary>
        /// Startup casts this ulong to int for the runtime user, so an id above int.MaxValue wraps.
        /// </summary>
        public ulong Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Role is compared as a plain string at startup, and only UniversalAdmin makes a runtime
        /// admin.
        /// </summary>
        public string Role { get; set; }
        public List<Group> Groups { get; set; } = new List<Group>();
    }

    public class Group
    {
        public ulong Id { get; set; }
        public string Name { get; set; }
        public bool ViewOnly { get; set; }
        public List<User> Users { get; set; } = new List<User>();
        public List<Extender> Extenders { get; set; } = new List<Extender>();
    }

    public class Extender
    {
        /// <summary>
        /// The extender id; not generated.
        /// </summary>
        public ulong Id { get; set; }
        public string Name { get; set; }
        public uint Hardware { get; set; }
        public Settings Settings { get; set; }
    }

    public class Settings
    {
        public ulong Id { get; set; }
        public bool ConnectChanelAudio { get; set; }
        public bool ConnectChanelSerial { get; set; }
        public bool ConnectChanelUSB2 { get; set; }
        public bool ConnectChanelUSBHID { get; set; }
        public bool ConnectChanelVideo { get; set; }
        public bool ConnectChanelVideo1 { get; set; }
        public int AccessMode { get; set; }
    }

    /// <summary>
    /// A member of a multihead group with its index.
    /// </summary>
    public class ExtenderIndex
    {
        public ulong Id { get; set; }
        /// <summary>
        /// This is a plain value, not a navigation to Extender, so a member can name an extender
        /// that has no stored record.
        /// </summary>
        public ulong ExtenderId { get; set; }
        public int Index { get; set; }
        public MultiheadGroup MultiheadGroup { get; set; }
    }

    public class MultiheadGroup
    {
        public ulong Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public MultiheadGroupType Type { get; set; }
        public List<ExtenderIndex> Extenders { get; set; } = new List<ExtenderIndex>();
    }

    /// <summary>
    /// A monitor of a mouse glide &amp; switch configuration.
    /// </summary>
    public class VirtualMonitor
    {
        public ulong Id { get; set; }
        public ulong ExtenderId { get; set; }
        public byte MonitorId { get; set; }
        /// <summary>
        /// X, Y, W and H are ushort, so each one ranges from 0 to 65535.
        /// </summary>
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public ushort W { get; set; }
        public ushort H { get; set; }
        public bool HasUsb { get; set; }
        public MouseGlideSwitchConfiguration Configuration { get; set; }
    }

    public class MouseGlideSwitchConfiguration
    {
        public ulong Id { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public uint MulticastAddress { get; set; }
        public List<VirtualMonitor> VirtualMonitors { get; set; } = new List<VirtualMonitor>();
    }

    public class Scenario
    {
        public ulong Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// UserId is a long, unlike the ulong entity ids, and it matches the long user id that
        /// ScenarioController reads from the token.
        /// </summary>
        public long UserId { get; set; }
        public List<Connection> Connections { get; set; } = new List<Connection>();
    }

    public class Connection
    {
        public ulong Id { get; set; }
        /// <summary>
        /// LocalId and RemoteId are strings, not foreign keys to Extender, so a stored connection
        /// keeps its ids even if those extenders are gone.
        /// </summary>
        public string LocalId { get; set; }
        public string RemoteId { get; set; }
        public int AccessMode { get; set; }
        public bool ConnectVideo0 { get; set; }
        public bool ConnectVideo1 { get; set; }
        public bool ConnectUsbHid { get; set; }
        public bool ConnectUsb2 { get; set; }
        public bool ConnectSound { get; set; }
        public bool ConnectRs232 { get; set; }
    }
}
