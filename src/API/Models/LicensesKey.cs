/*
 * One key string per licensed feature (API, redundancy, notification, health state, allowed
 * endpoints, allowed admins, switching manager), with no validation in this class.
 */
namespace API.Models
{
    /// <summary>
    /// API Model for license information
    /// </summary>
    public class LicensesKey
    {
        public string APIKey { get; set; }
        public string RedundancyKey { get; set; }
        public string NotifyOverSystemKey { get; set; }
        public string HealthStateKey { get; set; }
        public string AllowedEPKey { get; set; }
        public string AllowedAdminsKey { get; set; }
        public string SwitchingManagerKey { get; set; }
    }
}
