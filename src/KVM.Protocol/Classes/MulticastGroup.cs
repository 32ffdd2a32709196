using KVM.Protocol.Classes.Extender;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace KVM.Protocol.Classes
{
    /// <summary>
    /// The multicast address a local extender sends a video channel to; remotes showing it are its passive extenders.
    /// Group n has the address MultiCastGroupStartAddress + n.
    /// </summary>
    public class MulticastGroup
    {
        /// <summary>
        /// Within this many addresses of MultiCastGroupEndAddress a group is close to the end.
        /// </summary>
        public const int CloseToEndLimit = 10;
        private static readonly List<MulticastGroup> Groups = new List<MulticastGroup>();

        private MulticastGroup(uint id, BaseKvmExtender owner)
        {
            ID = id;
            Owner = owner;
            McAddress = IpAddressArithmetics.FromUInt32(IpAddressArithmetics.ToUInt32(IPAddress.Parse(GlobalSettings.Current.MultiCastGroupStartAddress)) + id);
        }

        public uint ID { get; }
        public IPAddress McAddress { get; }
        [JsonIgnore]
        public BaseKvmExtender Owner { get; }
        [JsonIgnore]
        public List<IKvmExtender> PassiveExtenders { get; } = new List<IKvmExtender>();
        /// <summary>
        /// This is true when fewer than CloseToEndLimit addresses follow this one. It is also true
        /// when the address lies past the end address, because the count is then negative.
        /// </summary>
        public bool CloseToEndaddress => GetNumberOfFreeMCGAddresses(McAddress) < CloseToEndLimit;

        public IKvmExtender GetMainLocalExtender() => Owner;

        internal static List<MulticastGroup> All
        {
            get
            {
                lock (Groups)
                {
                    // Returns a copy, so callers can enumerate it while groups are created or
                    // released.
                    return Groups.ToList();
                }
            }
        }

        /// <summary>
        /// How many addresses are left after this one up to MultiCastGroupEndAddress.
        /// </summary>
        public static long GetNumberOfFreeMCGAddresses(IPAddress address)
        {
            // Widening to long before subtracting makes an address past the end give a negative
            // count instead of wrapping round. For example, end .100 and address .95 give 5.
            return (long)IpAddressArithmetics.ToUInt32(IPAddress.Parse(GlobalSettings.Current.MultiCastGroupEndAddress)) - IpAddressArithmetics.ToUInt32(address);
        }

        /// <summary>
        /// A new group with the lowest free id.
        /// </summary>
        internal static MulticastGroup Create(BaseKvmExtender owner)
        {
            lock (Groups)
            {
                // Released ids are handed out again. With ids 0, 1 and 3 in use, the next group
                // gets 2. The id is not checked against the end address here.
                var used = Groups.Select(g => g.ID).ToHashSet();
                uint id = 0;
                while (used.Contains(id))
                {
                    id++;
                }
                var group = new MulticastGroup(id, owner);
                Groups.Add(group);
                return group;
            }
        }

        internal static void Release(MulticastGroup group)
        {
            lock (Groups)
            {
                Groups.Remove(group);
            }
        }

        internal static void Clear()
        {
            lock (Groups)
            {
                Groups.Clear();
            }
        }
    }

    public static class IpAddressArithmetics
    {
        /// <summary>
        /// The address as a number, most significant byte first.
        /// </summary>
        public static uint ToUInt32(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            // The shifts are done on int, and the uint cast keeps a first byte above 127 from
            // reading as negative. For IPv6 only the first four of the 16 bytes are used.
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        public static IPAddress FromUInt32(uint value)
        {
            return new IPAddress(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}
