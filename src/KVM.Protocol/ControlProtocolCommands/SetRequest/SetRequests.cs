using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.EnumCollection;

namespace KVM.Protocol.ControlProtocolCommands.SetRequest
{
    /// <summary>
    /// A command that changes the extender; it answers with ResponseSetRequestCommand.
    /// </summary>
    public abstract class SetRequestBaseCommand : ControlCommand
    {
        /// <summary>
        /// Every set request shares this Command; SubCommand numbers run 1 to 14, each used once.
        /// </summary>
        public override byte Command => SetRequest;
    }

    /// <summary>
    /// Where the extender sends (local) or takes (remote) a channel from; PartnerID names the extender behind the address.
    /// </summary>
    public class SetRequestDestinationCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 1;
        /// <summary>
        /// Left unset, Channel is Unknown (0).
        /// </summary>
        public DestinationChannel Channel { get; set; }
        public uint DestinationIP { get; set; }
        public ulong PartnerID { get; set; }
    }

    public class SetRequestLoginCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 2;
        /// <summary>
        /// The manager keeps the extender's LoggedInUser from ResponseSetRequestLoginCommand, not
        /// from this request.
        /// </summary>
        public bool IsLoggedIn { get; set; }
        public string User { get; set; }
    }

    public class SetRequestMgsSetupCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 3;
        public uint Index { get; set; }
        public VirtualMonitor VirtualMonitor { get; set; }
        public bool Apply { get; set; }
        public uint MgsMulticastAddress { get; set; }
    }

    /// <summary>
    /// Fills a multiview window with a local's video and USB.
    /// </summary>
    public class SetRequestMvcSetupCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 4;
        public byte Id { get; set; }
        public uint VideoIp { get; set; }
        public uint UsbIp { get; set; }
        public ulong PartnerID { get; set; }
    }

    public class SetRequestSettingCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 5;
        public string Key { get; set; }
        public UvxGeneralSettingsDataType Type { get; set; }
        public string Value { get; set; }
    }

    public class SetRequestShareListCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 6;
        public uint PageNo { get; set; }
        public uint PageMax { get; set; }
        public uint Length { get; set; }
        public string[] DeviceNames { get; set; }
        public int NameLength { get; set; }
    }

    public class SetRequestNotifyLedCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 7;
        public bool Blink { get; set; }
    }

    public class SetRequestRebootCommand : SetRequestBaseCommand
    {
        /// <summary>
        /// There is nothing to carry but Command and SubCommand.
        /// </summary>
        public override byte SubCommand => 8;
    }

    public class SetRequestUnlockCodeCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 9;
        public uint UnlockCode { get; set; }
    }

    public class SetRequestNameCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 10;
        public string Name { get; set; }
    }

    /// <summary>
    /// Connects a gateway to a virtual machine (Connect) or drops it.
    /// </summary>
    public class SetRequestVirtualMachineCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 11;
        public bool Connect { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    public class SetRequestVsfApplyCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 12;
        public uint Index { get; set; }
    }

    /// <summary>
    /// A piece of a firmware file.
    /// </summary>
    public class SetRequestUpdateDataCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 13;
        public uint Offset { get; set; }
        public uint Total { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Ends a transfer (the extender saves the firmware); Activate runs the saved firmware.
    /// </summary>
    public class SetRequestUpdateFinishCommand : SetRequestBaseCommand
    {
        public override byte SubCommand => 14;
        /// <summary>
        /// Without Activate the firmware is only saved. The status then reports it in SavedVersion
        /// while FirmwareVersion still shows the running one.
        /// </summary>
        public bool Activate { get; set; }
    }
}
