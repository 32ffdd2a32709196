/*
 * Carries global settings between clients and the backend. The bool and int settings are nullable,
 * so a setting missing from the JSON stays null instead of reading as false or zero.
 * NetworkInterfaceName is the only member with logic. It stores an interface identifier internally
 * but shows an IP address, and it converts in both directions through UDPWraper.
 */
using System.Net;
using KVM.Protocol;

namespace API.Models
{
    /// <summary>
    /// API Model for global settings
    /// </summary>
    public class GlobalSettingsAPI
    {
        /// <summary>
        /// Holds whatever the setter stored; the getter resolves it to an IP address on every read
        /// instead of caching one.
        /// </summary>
        private string _networkInterfaceName;

        public bool? ExtenderAutoAdd { get; set; }
        public int? ExtenderTTLTimerIntervall { get; set; }
        public int? ExtenderTTL { get; set; }
        public string NetworkInterfaceName
        {
            get
            {
                // Both null and empty read back as an empty string, so this property never returns
                // null.
                if (_networkInterfaceName == null || _networkInterfaceName == string.Empty)
                {
                    return string.Empty;
                }
                // If UDPWraper.GetIPFromInterface finds no address for the stored name, the
                // property also reads as empty.
                var ip = UDPWraper.GetIPFromInterface(_networkInterfaceName);
                if (ip == null)
                {
                    return string.Empty;
                }

                var result = ip.ToString();
                return result;
            }
            set
            {
                var isIp = IPAddress.TryParse(value, out var ip);
                if (isIp)
                    _networkInterfaceName = UDPWraper.GetInterfaceIDFromIP(ip);
                else
                    _networkInterfaceName = value;
            }
        }
        public bool? RestoreLastConnection { get; set; }
        public bool? EnableUSBHIDSharing { get; set; }
        public bool? EnableUSB2Sharing { get; set; }
        public string ProtocolBuildVersion { get; set; }
        public string FailoverPeer { get; set;}
        public string MultiCastGroupStartAddress { get; set; }
        public string MultiCastGroupEndAddress { get; set; }
        public string MgsMultiCastGroupStartAddress { get; set; }
        public string MgsMultiCastGroupEndAddress { get; set; }
        public bool? UserSystemEnabled { get; set; }
        public int? LoginTTL { get; set; }
        public string ActiveDirectoryDomain { get; set; }
        public string FallbackScenarioName { get; set; }
        public bool? DhcpOnly { get; set; }
        public bool? EnableUsb2Mode { get; set; }
        public int? BackupTimeHour { get; set; }
        public int? BackupTimeMinute { get; set; }
        public int? MaxBackupFileCountDatabase { get; set; }
        public int? MaxBackupFileCountSettings { get; set; }
    }
}
