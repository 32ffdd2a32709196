/*
 * Defines the response packets, which use Command byte 3, that extenders send back, one class per
 * sub-command. Each property is a wire field in declaration order, and ControlCommand fills these
 * classes from incoming bytes. Reordering, adding or removing a property therefore changes the
 * byte layout that is expected. ScalableMonitor is not a command itself; it is read in place as
 * the body of the VSF setup response.
 */
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.EnumCollection;

namespace KVM.Protocol.ControlProtocolCommands.Response
{
    /// <summary>
    /// What an extender answers; DeviceID is the answering extender.
    /// </summary>
    public abstract class ResponseBaseCommand : ControlCommand
    {
        public override byte Command => Response;
    }

    public class ResponseStatusCommand : ResponseBaseCommand
    {
        /// <summary>
        /// Sub-command 1 matches GetRequestStatusCommand, so the answer to a status request parses
        /// into this class.
        /// </summary>
        public override byte SubCommand => 1;
        public byte ConnectionStatus { get; set; }
        /// <summary>
        /// The hardware code.
        /// </summary>
        public uint DeviceType { get; set; }
        public uint FirmwareVersion { get; set; }
        /// <summary>
        /// Partner addresses are carried as 4-byte uints, not as IPAddress, and are written with
        /// the same byte order as every other uint.
        /// </summary>
        public uint VideoPartnerIP { get; set; }
        public uint USBPartnerIP { get; set; }
        public uint AudioPartnerIP { get; set; }
        public uint RS232PartnerIP { get; set; }
        public uint PreviewPartnerIP { get; set; }
        public uint SwitchingManagerIP { get; set; }
        /// <summary>
        /// Strings here are length-prefixed, so where each field after DDCMonitorName falls depends
        /// on how long the name is.
        /// </summary>
        public string DDCMonitorName { get; set; }
        public bool UsbActive { get; set; }
        public bool UsbSenderLowSpeed { get; set; }
        public byte UsbURIMode { get; set; }
        public byte UsbStatus { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A received firmware that is not yet running.
        /// </summary>
        public uint SavedVersion { get; set; }
        /// <summary>
        /// Width and height take 2 bytes each.
        /// </summary>
        public ushort VideoWidth { get; set; }
        public ushort VideoHeight { get; set; }
        /// <summary>
        /// The names of a scalable extender's configurations, by index.
        /// </summary>
        public string[] ScalableConfigurations { get; set; }
    }

    public class ResponseSetRequestCommand : ResponseBaseCommand
    {
        /// <summary>
        /// Only the pair (3, 3) parses into this class. Its body is 2 bytes: ACK as one byte, then
        /// SetSubCommand.
        /// </summary>
        public override byte SubCommand => 3;
        public bool ACK { get; set; }
        public byte SetSubCommand { get; set; }
    }

    public class ResponseGetRequestDestinationCommand : ResponseBaseCommand
    {
        public override byte SubCommand => 4;
        /// <summary>
        /// The channel enum is read as 4 bytes, then the address as a 4-byte uint.
        /// </summary>
        public DestinationChannel DestinationChannel { get; set; }
        public uint DestinationIP { get; set; }
    }

    public class ResponseGetRequestRegisterCommand : ResponseBaseCommand
    {
        /// <summary>
        /// The body is one byte for ACK followed by three 4-byte uints, 13 bytes in all.
        /// </summary>
        public override byte SubCommand => 5;
        public bool ACK { get; set; }
        public uint Start { get; set; }
        public uint Length { get; set; }
        public uint Data { get; set; }
    }

    /// <summary>
    /// Who is logged in at the extender.
    /// </summary>
    public class ResponseSetRequestLoginCommand : ResponseBaseCommand
    {
        public override byte SubCommand => 6;
        /// <summary>
        /// Two length-prefixed strings in a row.
        /// </summary>
        public string User { get; set; }
        public string HashedPassword { get; set; }
    }

    public class ResponseGetRequestSetting : ResponseBaseCommand
    {
        public override byte SubCommand => 9;
        public string SettingKey { get; set; }
        /// <summary>
        /// Because this is an enum, it takes 4 bytes between the two strings, whatever its
        /// underlying type.
        /// </summary>
        public UvxGeneralSettingsDataType SettingType { get; set; }
        public string SettingValue { get; set; }
    }

    public class ResponseGetRequestMvcSetup : ResponseBaseCommand
    {
        /// <summary>
        /// Sub-command 10 matches GetRequestMvcSetupCommand, and Id is one byte in both.
        /// </summary>
        public override byte SubCommand => 10;
        public byte Id { get; set; }
        public uint VideoAdress { get; set; }
        public uint UsbDestinationAdress { get; set; }
    }

    public class ResponseGetRequestMgsSetup : ResponseBaseCommand
    {
        /// <summary>
        /// Index, a uint, comes first, followed by VirtualMonitor.
        /// </summary>
        public override byte SubCommand => 11;
        public uint Index { get; set; }
        /// <summary>
        /// Its Extender is the answering extender.
        /// </summary>
        public VirtualMonitor VirtualMonitor { get; set; }
    }

    public class ResponseGetRequestPreview : ResponseBaseCommand
    {
        public override byte SubCommand => 12;
        /// <summary>
        /// Requested and actual values alternate: the width pair, then the height pair, 2 bytes
        /// each, then Scale as one byte, 9 bytes of body.
        /// </summary>
        public ushort RequestedWidth { get; set; }
        public ushort Width { get; set; }
        public ushort RequestedHeigth { get; set; }
        public ushort Heigth { get; set; }
        public byte Scale { get; set; }
    }

    public class ResponseGetRequestVsfSetup : ResponseBaseCommand
    {
        public override byte SubCommand => 13;
        /// <summary>
        /// ScalableMonitor has no header of its own; its properties are read one after another as
        /// this command's body.
        /// </summary>
        public ScalableMonitor ScalableMonitor { get; set; }
    }

    /// <summary>
    /// Laid out in declaration order: Index 4, ShowRedFrame 1, X 2, Y 2, Layer 1, OffsetX 2,
    /// OffsetY 2, Width 2, Height 2, VideoIp 4, VideoPort 2, UsbDestIp 4, UsbDestPort 2, Status 1,
    /// 31 bytes in all.
    /// </summary>
    public class ScalableMonitor
    {
        public uint Index { get; set; }
        public bool ShowRedFrame { get; set; }
        public ushort X { get; set; }
        public ushort Y { get; set; }
        public byte Layer { get; set; }
        public ushort OffsetX { get; set; }
        public ushort OffsetY { get; set; }
        public ushort Width { get; set; }
        public ushort Height { get; set; }
        public uint VideoIp { get; set; }
        public ushort VideoPort { get; set; }
        public uint UsbDestIp { get; set; }
        public ushort UsbDestPort { get; set; }
        public byte Status { get; set; }
    }
}
