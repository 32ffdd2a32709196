/*
 * One connection inside a scenario: local and remote extender ids, an integer access mode, and one
 * flag for each signal to connect (two videos, USB HID, USB 2, sound and RS-232).
 */
namespace API.Models
{
    /// <summary>
    /// Api Model for scenario connection details
    /// </summary>
    public class ScenarioConnection
    {
        public ulong Id { get; set; }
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
