/*
 * Builds control commands addressed to one extender without sending them. Make stamps each command
 * with the extender's current id and hands it back as ITransceiveable for the caller to send. Each
 * public method fills one command's fields from its arguments; only the setting command converts
 * its value first.
 */
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.ControlProtocolCommands.GetRequest;
using KVM.Protocol.ControlProtocolCommands.SetRequest;
using KVM.Protocol.EnumCollection;
using System.Collections;
using System.Linq;

namespace KVM.Protocol.Classes.Extender
{
    /// <summary>
    /// Makes the commands addressed to one extender.
    /// </summary>
    public class CommandFactory
    {
        /// <summary>
        /// The extender whose id goes into every command; the id is read at each Make, not copied
        /// here.
        /// </summary>
        private readonly BaseKvmExtender extender;

        public CommandFactory(BaseKvmExtender extender)
        {
            this.extender = extender;
        }

        /// <summary>
        /// Returns the same instance it receives, so the fields the caller initialised stay as
        /// given.
        /// </summary>
        private T Make<T>(T command) where T : ControlCommand
        {
            command.DeviceID = extender.ExtenderID.Value;
            return command;
        }

        public ITransceiveable MakeGetRequestStatusCommand() => Make(new GetRequestStatusCommand());

        public ITransceiveable MakeGetRequestDestinationCommand(DestinationChannel channel) => Make(new GetRequestDestinationCommand { Channel = channel });

        public ITransceiveable MakeGetRequestMVCSetupCommand(byte id) => Make(new GetRequestMvcSetupCommand { Id = id });

        public ITransceiveable MakeGetRequestMGSSetupCommand(uint index) => Make(new GetRequestMgsSetupCommand { Index = index });

        public ITransceiveable MakeGetRequestSettingCommand(string key) => Make(new GetRequestSettingCommand { Key = key });

        /// <summary>
        /// No partner id is set here, unlike the destination requests that Join builds.
        /// </summary>
        public ITransceiveable MakeSetRequestDestinationCommand(uint ip, DestinationChannel channel) => Make(new SetRequestDestinationCommand { DestinationIP = ip, Channel = channel });

        public ITransceiveable MakeSetRequestLoginCommand(bool isLoggedIn, string user) => Make(new SetRequestLoginCommand { IsLoggedIn = isLoggedIn, User = user });

        public ITransceiveable MakeSetRequestMGSSetupCommand(uint index, VirtualMonitor monitor, bool apply, uint mgsMulticastAddress)
            => Make(new SetRequestMgsSetupCommand { Index = index, VirtualMonitor = monitor, Apply = apply, MgsMulticastAddress = mgsMulticastAddress });

        public ITransceiveable MakeSetRequestMVCSetupCommand(byte id, uint videoIp, uint usbIp) => Make(new SetRequestMvcSetupCommand { Id = id, VideoIp = videoIp, UsbIp = usbIp });

        /// <summary>
        /// A setting with its type; the value travels as text (an array's items joined by commas).
        /// </summary>
        public ITransceiveable MakeSetRequestSettingCommand(string key, UvxGeneralSettingsDataType type, object value)
        {
            // Any enumerable other than a string is joined, so new[] {1, 2, 3} becomes "1,2,3". A
            // string is itself enumerable, hence the extra check that lets it pass whole. Other
            // values use ToString, so true becomes "True", and null stays null.
            string text = value is IEnumerable items && value is not string ? string.Join(",", items.Cast<object>()) : value?.ToString();
            return Make(new SetRequestSettingCommand { Key = key, Type = type, Value = text });
        }

        public ITransceiveable MakeSetRequestShareListCommand(uint pageNo, uint pageMax, uint length, string[] deviceNames, int nameLength, byte[] reserved)
            => Make(new SetRequestShareListCommand { PageNo = pageNo, PageMax = pageMax, Length = length, DeviceNames = deviceNames, NameLength = nameLength });
    }
}
