/*
 * A session as sent to clients. It holds the partner and remote extender names, whether and why
 * the session closed, the user, start and stop dates as plain strings, and history entries as
 * string dictionaries.
 */
using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// Api Model for session details
    /// </summary>
    public class JsonSession
    {
        public string CurrentPartnerExtenderName { get; set; }
        public string RemoteExtenderName { get; set; }
        public bool SessionClosed { get; set; }
        public string ReasonforClosing { get; set; }
        public string SessionUserName { get; set; }
        public string StartDate { get; set; }
        public string StopDate { get; set; }
        public List<Dictionary<string, string>> EntryHistory { get; set; }
    }
}
