namespace KVM.Protocol.EnumCollection
{
    /// <summary>
    /// UDP ports of the control protocol.
    /// </summary>
    public enum UDPPort : ushort
    {
        /// <summary>
        /// The port the extenders listen on; the manager sends its commands there.
        /// </summary>
        SWITCHING_MANAGER_SEND_UNICAST = 50000,
        /// <summary>
        /// The port the manager listens on for answers and inform requests.
        /// </summary>
        SWITCHING_MANAGER_RECEIVE = 50001
    }

    public enum DestinationChannel : uint
    {
        /// <summary>
        /// An unset channel has this value.
        /// </summary>
        Unknown = 0,
        Video = 1,
        Video1 = 2,
        UsbHid = 3,
        Usb2 = 4,
        Audio = 5,
        Serial = 6
    }

    public enum AccessModes
    {
        FullAccess = 0,
        ViewOnly = 1,
        Private = 2
    }

    /// <summary>
    /// The product a hardware code names.
    /// </summary>
    public enum ProductType
    {
        /// <summary>
        /// These have no explicit values: members count from 0 in this order, so adding one
        /// anywhere but the end renumbers those after it.
        /// </summary>
        KVM_EXTENDER_EASY,
        KVM_EXTENDER_PLUS,
        KVM_EXTENDER_96W,
        KVM_EXTENDER_FLEXLINE,
        KVM_GATEWAY2GO,
        KVM_EXTENDER_MC_FIBER,
        KVM_EXTENDER_SC_FIBER,
        KVM_EXTENDER_MX,
        KVM_EXTENDER_UVX
    }

    public enum DDCSetting
    {
        Off = 0,
        On = 1
    }
}
