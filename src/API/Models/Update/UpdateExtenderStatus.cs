/*
 * The update progress of one extender as sent to clients. Every member, including IsUpdating, is a
 * string rather than a typed value.
 */
namespace API.Models.Update
{
    /// <summary>
    /// API Model for extender update information
    /// </summary>
    public class UpdateExtenderStatus
    {
        public string ExtenderId { get; set; }
        public string IsUpdating { get; set; }
        public string UpdateInfoMessage { get; set; }
        public string UpdateStatus { get; set; }
        public string FirmwareVersionFormatted { get; set; }
        public string SavedFirmwareVersion { get; set; }
    }
}
