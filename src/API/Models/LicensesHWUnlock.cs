namespace API.Models
{
    /// <summary>
    /// API Model for license information
    /// </summary>
    public class LicensesHWUnlock
    {
        /// <summary>
        /// ExtenderID is a string here, unlike the ulong IDs in ExtenderListJson.
        /// </summary>
        public string ExtenderID { get; set; }
        public string License { get; set; }
    }
}
