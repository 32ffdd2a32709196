/*
 * License state as the API reports it: one boolean per licensed feature, unsigned counts for
 * allowed endpoints and admins, and the PC MAC address as text.
 */
namespace API.Models
{
    /// <summary>
    /// API Model for license and unlock information
    /// </summary>
    public class LicenseUnlockAPI
    {
        public string pcMacAddress { get; set; }
        public bool apiLicense { get; set; }
        public bool redundancyLicense { get; set; }
        public bool notifyOverSystemLicense { get; set; }
        public bool healthStateLicense { get; set; }
        public uint allowedEndpointsLicense { get; set; }
        public uint allowedAdminsLicense { get; set; }
        public bool switchingManagerLicense { get; set; }
    }
}
