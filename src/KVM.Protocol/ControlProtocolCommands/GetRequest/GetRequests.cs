using KVM.Protocol.EnumCollection;

namespace KVM.Protocol.ControlProtocolCommands.GetRequest
{
    /// <summary>
    /// A request for information; the extender answers with the response of the same sub-command.
    /// </summary>
    public abstract class GetRequestBaseCommand : ControlCommand
    {
        /// <summary>
        /// Every get request shares command byte 1, so each SubCommand here must be unique for
        /// Parse to find it.
        /// </summary>
        public override byte Command => GetRequest;
    }

    /// <summary>
    /// Status request; DeviceID 0 asks every extender.
    /// </summary>
    public class GetRequestStatusCommand : GetRequestBaseCommand
    {
        /// <summary>
        /// It has no fields, so the packet is 10 bytes: 2 command bytes plus the 8-byte id.
        /// </summary>
        public override byte SubCommand => 1;
    }

    public class GetRequestDestinationCommand : GetRequestBaseCommand
    {
        public override byte SubCommand => 4;
        /// <summary>
        /// An enum field is sent as 4 bytes.
        /// </summary>
        public DestinationChannel Channel { get; set; }
    }

    public class GetRequestSettingCommand : GetRequestBaseCommand
    {
        public override byte SubCommand => 9;
        /// <summary>
        /// A null Key is sent as an empty string.
        /// </summary>
        public string Key { get; set; }
    }

    public class GetRequestMvcSetupCommand : GetRequestBaseCommand
    {
        public override byte SubCommand => 10;
        public byte Id { get; set; }
    }

    public class GetRequestMgsSetupCommand : GetRequestBaseCommand
    {
        public override byte SubCommand => 11;
        public uint Index { get; set; }
    }
}
