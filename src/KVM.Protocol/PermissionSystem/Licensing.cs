// Stand-in for the maker's licence check, which cannot be had here: it refuses every key, so every
// licence flag stays off and only the built-in admin is allowed. Nothing makes or accepts a key.
using System;
using System.Linq;

namespace KVM.Protocol.PermissionSystem
{
    public static class Licensing
    {
        public static bool SwitchingManagerEnabled { get; private set; }
        public static bool APITokenEnabled { get; private set; }
        public static bool RedundantSWMEnabled { get; private set; }
        public static bool NotifyOverSystemEnabled { get; private set; }
        public static bool HealthStatusEnabled { get; private set; }
        public static uint AllowedEndpoints { get; private set; }
        /// <summary>
        /// Setters are private and InitLicensing does nothing, so these keep their defaults: every
        /// flag false, no endpoints, and one admin.
        /// </summary>
        public static uint AllowedAdmins { get; private set; } = 1;

        /// <summary>
        /// The MAC address of the chosen network interface as 12 hex digits.
        /// </summary>
        public static string GetMacFromInterface()
        {
            byte[] mac = UDPWraper.GetChosenInterface().GetPhysicalAddress().GetAddressBytes();
            // A shorter address, even an empty one, is padded with zero bytes and a longer one is
            // cut to its first six. For example, 00-1A-2B-3C-4D-5E gives "001A2B3C4D5E".
            return string.Concat(mac.Concat(new byte[6]).Take(6).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Checks the licence keys: the stand-in refuses all of them.
        /// </summary>
        public static void InitLicensing(string redundancyKey, string notifyOverSystemKey, string healthStateKey, string allowedEndpointsKey, string apiKey, string allowedAdminsKey, string switchingManagerKey)
        {
        }
    }
}
