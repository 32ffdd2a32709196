/*
 * A flat request model that accepts many optional extender parameters in one JSON body. It has no
 * logic of its own, so any member a request leaves out keeps its default: null for strings, false
 * for bools and zero for numbers. Most values, including ports, page numbers and lengths, arrive
 * as strings, and any conversion to numbers or addresses happens outside this class.
 */
using KVM.Protocol;


namespace API.Models
{
    /// <summary>
    /// API Model for extender information
    /// </summary>
    public class SetRequest
    {
        public SetRequest() { }

        /// <summary>
        /// The explicit JsonProperty pins the JSON name to "Channel" even under naming settings
        /// that would otherwise rename it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Channel")]
        public string Channel { get; set; }
        public string Dest_Ip { get; set; }
        public string Dest_Port { get; set; }
        public string PageNo { get; set; }
        public string PageMax { get; set; }
        public string Length { get; set; }
        public string DeviceNames { get; set; }
        public string InfoForDevice { get; set; }
        /// <summary>
        /// IsLoggedIn and Active are real booleans, unlike Bool, which is a string like most
        /// members here.
        /// </summary>
        public bool IsLoggedIn { get; set; }
        public string Username { get; set; }
        public string Mode { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public string Resv { get; set; }
        public string Type { get; set; }
        public string Bool { get; set; }
        public string Int { get; set; }
        public string String { get; set; }
        public string Data { get; set; }
        public string Array { get; set; }
        public string Pos { get; set; }
        public string VideoIp { get; set; }
        public string VideoPort { get; set; }
        public string UsbIp { get; set; }
        public string Reserved { get; set; }
        public string Index { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// X, Y, Width and Height are unsigned 16-bit values, so they hold only 0 to 65535.
        /// </summary>
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public ushort Width { get; set; }
        public ushort Height { get; set; }
        /// <summary>
        /// The only unsigned 32-bit member; it is serialized as a plain number.
        /// </summary>
        public uint mgsMulticastAddress { get; set; }
        public string Monitor_Ip { get; set; }
        public string Monitor_Port { get; set; }
        public string Usb_Dest_Ip { get; set; }
        public string Usb_Dest_Port { get; set; }
        public string Id { get; set; }
    }
}
