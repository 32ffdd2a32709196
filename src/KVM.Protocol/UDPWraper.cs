using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace KVM.Protocol
{
    /// <summary>
    /// The machine's network interfaces and their IPv4 addresses.
    /// </summary>
    public static class UDPWraper
    {
        private static IEnumerable<(NetworkInterface Interface, UnicastIPAddressInformation Address)> IPv4Addresses()
        {
            // Loopback is kept even when it is not up, and IPv6 addresses are dropped. An
            // interface with several IPv4 addresses gives one pair for each.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => (n, a)))
                .Where(x => x.a.Address.AddressFamily == AddressFamily.InterNetwork);
        }

        public static List<IPAddress> GetAddressList()
        {
            return IPv4Addresses().Select(x => x.Address.Address).ToList();
        }

        /// <summary>
        /// The IPv4 address of the interface with that id; null when there is none.
        /// </summary>
        public static IPAddress GetIPFromInterface(string id)
        {
            // Only the first IPv4 address of the interface is given.
            return IPv4Addresses().Where(x => x.Interface.Id == id).Select(x => x.Address.Address).FirstOrDefault();
        }

        /// <summary>
        /// The id of the interface that holds that address; null when there is none.
        /// </summary>
        public static string GetInterfaceIDFromIP(IPAddress ip)
        {
            return IPv4Addresses().Where(x => x.Address.Address.Equals(ip)).Select(x => x.Interface.Id).FirstOrDefault();
        }

        /// <summary>
        /// The interface the manager works on: the one named in the settings, else loopback.
        /// </summary>
        internal static NetworkInterface GetChosenInterface()
        {
            var all = NetworkInterface.GetAllNetworkInterfaces();
            // The named interface is used only while it has an IPv4 address. Otherwise the first
            // loopback is used, and First throws when there is no loopback interface.
            return all.FirstOrDefault(n => n.Id == GlobalSettings.Current.NetworkInterfaceName && GetIPFromInterface(n.Id) != null)
                ?? all.First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        }

        /// <summary>
        /// The chosen interface's IPv4 address and its directed broadcast address.
        /// </summary>
        internal static (IPAddress Address, IPAddress Broadcast) GetChosenAddress()
        {
            // This throws when the chosen interface, such as a loopback without IPv4, has no IPv4
            // address.
            var info = IPv4Addresses().First(x => x.Interface.Id == GetChosenInterface().Id).Address;
            byte[] address = info.Address.GetAddressBytes();
            byte[] mask = info.IPv4Mask.GetAddressBytes();
            byte[] broadcast = address.Select((b, i) => (byte)(b | ~mask[i])).ToArray();
            return (info.Address, new IPAddress(broadcast));
        }
    }
}
