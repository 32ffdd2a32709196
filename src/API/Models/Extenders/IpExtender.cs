/*
 * Pairs an extender ID with an IP address; the constructor takes the ID first and the address
 * second.
 */
namespace API.Models.Extenders
{
    public class IpExtender
    {
        public string IpAddress { get; set; }
        public string ExtenderID { get; set; }
        public IpExtender(string extId, string ipAddr)
        {
            ExtenderID = extId;
            IpAddress = ipAddr;
        }
    }
}
