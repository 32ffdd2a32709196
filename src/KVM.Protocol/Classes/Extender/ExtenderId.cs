namespace KVM.Protocol.Classes.Extender
{
    /// <summary>
    /// The 64 bit id of an extender.
    /// </summary>
    public struct ExtenderId
    {
        /// <summary>
        /// The default value is 0, which is what an unset partner id holds.
        /// </summary>
        public ulong Value { get; set; }

        /// <summary>
        /// Both conversions are explicit, so a plain ulong is never taken for an id unnoticed.
        /// </summary>
        public static explicit operator ExtenderId(ulong value) => new ExtenderId { Value = value };

        public static explicit operator ulong(ExtenderId id) => id.Value;

        public override string ToString() => Value.ToString();
    }

    public interface IKvmExtender
    {
        ExtenderId ExtenderID { get; }
        string Name { get; }
        bool IsRemote { get; }
        bool USBHIDMode { get; }
        ExtenderId UsbPartnerID { get; }
        IKvmExtender VideoPartner { get; }
    }

    /// <summary>
    /// A remote that shows several locals in windows; CurrentMvMonitorId picks the window the next connection fills.
    /// </summary>
    public interface IMultiviewExtender
    {
        byte CurrentMvMonitorId { get; set; }
        void DisconnectMvMonitor(bool send, byte monitorId, bool closeSession);
    }

    public interface IMouseGlideNSwitchExtender
    {
        ExtenderId ExtenderID { get; }
        ExtenderId UsbPartnerID { get; }
        ushort VideoWidth { get; }
        ushort VideoHeight { get; }
        void Disconnect(bool send, bool forMgs);
    }
}
