using KVM.Protocol.Classes.Extender;

namespace API.Models
{
    /// <summary>
    /// API Model for MGS configuration information
    /// </summary>
    public class ScalableConfigurationJson
    {
        /// <summary>
        /// Index is unsigned, and ExtenderID is ulong like the other extender ID fields.
        /// </summary>
        public uint Index { get; set; }
        public string Name { get; set; }
        public ulong ExtenderID { get; set; }
    }
}
