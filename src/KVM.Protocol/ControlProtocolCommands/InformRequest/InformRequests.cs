/*
 * Defines the inform-request packets, which use Command byte 4. Each class has a fixed sub-command
 * number and the uint and string fields that follow the 10-byte header. The constants on the base
 * class are those sub-command numbers, and each concrete class returns one of them from
 * SubCommand, so ControlCommand's registry maps each (4, n) pair to one class. The order of
 * properties in each class is the order of the bytes on the wire.
 */
namespace KVM.Protocol.ControlProtocolCommands.InformRequest
{
    /// <summary>
    /// A request an extender sends on its own, from a user at its console.
    /// </summary>
    public abstract class InformRequestBaseCommand : ControlCommand
    {
        /// <summary>
        /// Each value is used by exactly one class below. A new inform request needs a new value
        /// here, because a repeated (Command, SubCommand) pair stops ControlCommand's registry from
        /// being built.
        /// </summary>
        public const byte InformRequestGetDevListCommand = 1;
        public const byte InformRequestFavouriteSelectCommand = 2;
        public const byte InformRequestDeviceSelectCommand = 3;
        public const byte InformRequestSetFavouriteCommand = 4;
        public const byte InformRequestLocalUpdate = 5;
        public const byte InformRequestGetUserListCommand = 6;
        public const byte InformRequestUserSelectCommand = 7;
        public const byte InformRequestGetShareListCommand = 8;
        public const byte InformRequestShareSelectCommand = 9;
        public const byte InformRequestActionNotifyCommand = 10;

        public override byte Command => InformRequest;
    }

    public class InformRequestGetDeviceListCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestGetDevListCommand;
        /// <summary>
        /// PageNo comes first as a 4-byte uint, followed by FilterText as a length-prefixed string.
        /// </summary>
        public uint PageNo { get; set; }
        public string FilterText { get; set; }
    }

    public class InformRequestFavouriteSelectCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestFavouriteSelectCommand;
        /// <summary>
        /// FavNo and MGSIndex take 4 bytes each, so the body is 8 bytes after the 10-byte header,
        /// 18 bytes in all.
        /// </summary>
        public uint FavNo { get; set; }
        public uint MGSIndex { get; set; }
    }

    public class InformRequestDeviceSelectCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestDeviceSelectCommand;
        /// <summary>
        /// Three uints give 12 bytes of body, 22 bytes in all.
        /// </summary>
        public uint PageNo { get; set; }
        public uint DeviceIndex { get; set; }
        public uint MGSIndex { get; set; }
    }

    public class InformRequestSetFavouriteCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestSetFavouriteCommand;
        /// <summary>
        /// Same size as the device select command, with three uints in the order FavNo, PageNo,
        /// DevIdx.
        /// </summary>
        public uint FavNo { get; set; }
        public uint PageNo { get; set; }
        public uint DevIdx { get; set; }
    }

    public class InformRequestLocalUpdate : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestLocalUpdate;
        public uint HdrType { get; set; }
        public uint HdrParam { get; set; }
    }

    public class InformRequestGetUserListCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestGetUserListCommand;
        public uint PageNo { get; set; }
    }

    public class InformRequestUserSelectCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestUserSelectCommand;
        public uint PageNo { get; set; }
        public uint UserIndex { get; set; }
    }

    public class InformRequestGetShareListCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestGetShareListCommand;
        /// <summary>
        /// Two uints come before the string, and a null FilterText is sent as an empty string.
        /// </summary>
        public uint PageNo { get; set; }
        public uint Mode { get; set; }
        public string FilterText { get; set; }
    }

    public class InformRequestShareSelectCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestShareSelectCommand;
        public uint PageNo { get; set; }
        public uint DeviceIndex { get; set; }
    }

    public class InformRequestActionNotifyCommand : InformRequestBaseCommand
    {
        public override byte SubCommand => InformRequestBaseCommand.InformRequestActionNotifyCommand;
        /// <summary>
        /// This class has exactly these three uints as its body. ActionParamLength is carried as a
        /// plain number, and the class has no property for parameter bytes after it.
        /// </summary>
        public uint ProtocolVersion { get; set; }
        public uint ActionID { get; set; }
        public uint ActionParamLength { get; set; }
    }
}
