namespace API.Models
{
    /// <summary>
    /// API Model for virtual monitor details
    /// </summary>
    public class MgsVirtualMonitor
    {
        public string ExtenderId { get; set; }
        public bool hasUSB { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        /// <summary>
        /// Sizes and offsets are signed ints, so the type allows negative offsets.
        /// </summary>
        public int xOffset { get; set; }
        public int yOffset { get; set; }
    }
}
