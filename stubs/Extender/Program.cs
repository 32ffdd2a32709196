// Stand-in for extender hardware: one UDP socket on port 50000 of this machine acts as several extenders.
// It answers status requests from its own state, keeps what commands set, answers get requests from that state,
// prints every command it receives with the extender's id, and sends an inform request for each line typed on
// its input: "<id> <kind> <fields…>". Usage: dotnet run --project stubs/Extender -- <id>:<kind>[:<names>] …
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.ControlProtocolCommands.GetRequest;
using KVM.Protocol.ControlProtocolCommands.InformRequest;
using KVM.Protocol.ControlProtocolCommands.Response;
using KVM.Protocol.ControlProtocolCommands.SetRequest;
using KVM.Protocol.EnumCollection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Extender
{
    public class Program
    {
        public static void Main(string[] args)
        {
            using (var stub = new ExtenderStub(args.Select(DeviceState.Parse), Console.Out))
            {
                Console.WriteLine($"Extenders {string.Join(", ", stub.Devices.Keys)} listening on UDP port {(int)UDPPort.SWITCHING_MANAGER_SEND_UNICAST}");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Console.WriteLine(stub.SendInformRequest(line));
                }
                Task.Delay(-1).Wait();
            }
        }
    }

    /// <summary>
    /// The state one stand-in extender keeps.
    /// </summary>
    public class DeviceState
    {
        /// <summary>
        /// The families by kind name: hardware code bits 16-23; a remote unit sets bit 0.
        /// </summary>
        public static readonly Dictionary<string, uint> Families = new Dictionary<string, uint>
        {
            ["flex"] = 0x61, ["gateway"] = 0x62, ["easy"] = 0x63, ["mc"] = 0x64, ["sc"] = 0x65, ["mx"] = 0x66, ["uvx"] = 0x67
        };

        public ulong Id { get; set; }
        public uint Hardware { get; set; }
        public string Name { get; set; }
        public uint FirmwareVersion { get; set; } = 1u << 24;
        public uint SavedVersion { get; set; }
        public string[] ScalableConfigurations { get; set; } = Array.Empty<string>();
        public uint AppliedConfiguration { get; set; }
        public string LoggedInUser { get; set; } = string.Empty;
        public Dictionary<DestinationChannel, SetRequestDestinationCommand> Destinations { get; } = new();
        public Dictionary<byte, SetRequestMvcSetupCommand> MultiviewWindows { get; } = new();
        public Dictionary<uint, SetRequestMgsSetupCommand> MgsSetups { get; } = new();
        public Dictionary<string, SetRequestSettingCommand> Settings { get; } = new();
        public string[] ShareList { get; set; } = Array.Empty<string>();
        public uint UnlockCode { get; set; }
        public string VirtualMachine { get; set; }
        public MemoryStream Firmware { get; set; } = new MemoryStream();

        /// <summary>
        /// True when the manager's class for this hardware is a mouse glide &amp; switch extender (sc, mx, uvx).
        /// </summary>
        public bool HasMouseGlideNSwitch => typeof(IMouseGlideNSwitchExtender).IsAssignableFrom(KvmExtenderManager.GetExtenderType(Hardware));

        /// <summary>
        /// "&lt;id&gt;:&lt;family&gt;-local|remote" (gateway: "&lt;id&gt;:gateway"), an SC kind may name its configurations: ":Name1,Name2".
        /// </summary>
        public static DeviceState Parse(string argument)
        {
            string[] parts = argument.Split(':');
            string[] kind = parts[1].Split('-');
            bool remote = kind[0] == "gateway" || kind.Length > 1 && kind[1] == "remote";
            return new DeviceState
            {
                Id = ulong.Parse(parts[0]),
                Hardware = Families[kind[0]] << 16 | 0x8000 | (remote ? 1u : 0u),
                Name = $"{parts[1]} {parts[0]}",
                ScalableConfigurations = parts.Length > 2 ? parts[2].Split(',') : Array.Empty<string>()
            };
        }

        public ResponseStatusCommand Status() => new ResponseStatusCommand
        {
            DeviceID = Id, DeviceType = Hardware, Name = Name, FirmwareVersion = FirmwareVersion, SavedVersion = SavedVersion,
            ConnectionStatus = (byte)(Destinations.Count > 0 ? 1 : 0), DDCMonitorName = "Monitor", VideoWidth = 1920, VideoHeight = 1080,
            VideoPartnerIP = Destinations.TryGetValue(DestinationChannel.Video, out var video) ? video.DestinationIP : 0,
            USBPartnerIP = Destinations.TryGetValue(DestinationChannel.UsbHid, out var usb) ? usb.DestinationIP : 0,
            AudioPartnerIP = Destinations.TryGetValue(DestinationChannel.Audio, out var audio) ? audio.DestinationIP : 0,
            RS232PartnerIP = Destinations.TryGetValue(DestinationChannel.Serial, out var serial) ? serial.DestinationIP : 0,
            UsbActive = usb != null, ScalableConfigurations = ScalableConfigurations
        };
    }

    /// <summary>
    /// Serves the devices on one UDP socket; a packet's target id picks the device, id 0 is every device.
    /// </summary>
    public class ExtenderStub : IDisposable
    {
        private readonly UdpClient socket;
        private readonly TextWriter log;
        private IPEndPoint manager;

        public ExtenderStub(IEnumerable<DeviceState> devices, TextWriter log)
        {
            Devices = devices.ToDictionary(d => d.Id);
            this.log = log;
            socket = new UdpClient(new IPEndPoint(IPAddress.Any, (int)UDPPort.SWITCHING_MANAGER_SEND_UNICAST));
            Task.Run(Receive);
        }

        public Dictionary<ulong, DeviceState> Devices { get; }

        public void Dispose() => socket.Dispose();

        private async Task Receive()
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await socket.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                manager = new IPEndPoint(received.RemoteEndPoint.Address, (int)UDPPort.SWITCHING_MANAGER_RECEIVE);
                var command = ControlCommand.Parse(received.Buffer);
                var targets = command == null ? new List<DeviceState>() : command.DeviceID == 0 ? Devices.Values.ToList() : Devices.Values.Where(d => d.Id == command.DeviceID).ToList();
                foreach (var device in targets)
                {
                    lock (device)
                    {
                        foreach (var answer in Handle(device, command))
                        {
                            answer.DeviceID = device.Id;
                            socket.Send(answer.ToBytes(), manager);
                        }
                    }
                }
            }
        }

        private void Print(DeviceState device, string text)
        {
            lock (log)
            {
                log.WriteLine($"[{device.Id}] {text}");
            }
        }

        /// <summary>
        /// Applies a command to the device and gives its answers.
        /// </summary>
        private IEnumerable<ControlCommand> Handle(DeviceState device, ControlCommand command)
        {
            switch (command)
            {
                case GetRequestStatusCommand:
                    return new[] { device.Status() };
                case GetRequestDestinationCommand get:
                    Print(device, $"get destination {get.Channel}");
                    var destination = get.Channel == DestinationChannel.Unknown ? device.Destinations.Values.FirstOrDefault() : device.Destinations.GetValueOrDefault(get.Channel);
                    return new[] { new ResponseGetRequestDestinationCommand { DestinationChannel = destination?.Channel ?? get.Channel, DestinationIP = destination?.DestinationIP ?? 0 } };
                case GetRequestMvcSetupCommand get:
                    Print(device, $"get multiview window {get.Id}");
                    device.MultiviewWindows.TryGetValue(get.Id, out var window);
                    return new[] { new ResponseGetRequestMvcSetup { Id = get.Id, VideoAdress = window?.VideoIp ?? 0, UsbDestinationAdress = window?.UsbIp ?? 0 } };
                case GetRequestMgsSetupCommand or SetRequestMgsSetupCommand when !device.HasMouseGlideNSwitch:
                    Print(device, "MGS setup ignored: no mouse glide & switch");
                    return Array.Empty<ControlCommand>();
                case GetRequestMgsSetupCommand get:
                    Print(device, $"get MGS setup {get.Index}");
                    device.MgsSetups.TryGetValue(get.Index, out var setup);
                    return new[] { new ResponseGetRequestMgsSetup { Index = get.Index, VirtualMonitor = setup?.VirtualMonitor } };
                case GetRequestSettingCommand get:
                    Print(device, $"get setting {get.Key}");
                    device.Settings.TryGetValue(get.Key ?? "", out var setting);
                    return new[] { new ResponseGetRequestSetting { SettingKey = get.Key, SettingType = setting?.Type ?? 0, SettingValue = setting?.Value ?? "" } };
                case SetRequestBaseCommand set:
                    var answers = new List<ControlCommand> { new ResponseSetRequestCommand { ACK = true, SetSubCommand = set.SubCommand } };
                    Print(device, Apply(device, set));
                    if (set is SetRequestLoginCommand)
                    {
                        answers.Add(new ResponseSetRequestLoginCommand { User = device.LoggedInUser, HashedPassword = "" });
                    }
                    return answers;
                default:
                    return Array.Empty<ControlCommand>();
            }
        }

        private static string Apply(DeviceState device, SetRequestBaseCommand set)
        {
            switch (set)
            {
                case SetRequestDestinationCommand d when d.Channel == DestinationChannel.Unknown:
                    device.Destinations.Clear();
                    return "disconnected";
                case SetRequestDestinationCommand d:
                    device.Destinations[d.Channel] = d;
                    return $"partner {d.PartnerID} on {d.Channel} at {new IPAddress(d.DestinationIP)}";
                case SetRequestLoginCommand l:
                    device.LoggedInUser = l.IsLoggedIn ? l.User : string.Empty;
                    return l.IsLoggedIn ? $"login {l.User}" : "logout";
                case SetRequestMgsSetupCommand m:
                    device.MgsSetups[m.Index] = m;
                    var v = m.VirtualMonitor;
                    return $"MGS setup {m.Index}: monitor {v.id} of extender {v.ExtenderId} at {v.X},{v.Y} {v.W}x{v.H} active {v.active}, multicast {KVM.Protocol.Classes.IpAddressArithmetics.FromUInt32(m.MgsMulticastAddress)}";
                case SetRequestMvcSetupCommand w when w.VideoIp == 0 && w.UsbIp == 0:
                    device.MultiviewWindows.Remove(w.Id);
                    return $"multiview window {w.Id} closed";
                case SetRequestMvcSetupCommand w:
                    device.MultiviewWindows[w.Id] = w;
                    return $"multiview window {w.Id}: partner {w.PartnerID}";
                case SetRequestSettingCommand s:
                    device.Settings[s.Key ?? ""] = s;
                    return $"setting {s.Key} = {s.Value} ({s.Type})";
                case SetRequestShareListCommand s:
                    device.ShareList = s.DeviceNames;
                    return $"share list page {s.PageNo}/{s.PageMax}: {string.Join(", ", s.DeviceNames)}";
                case SetRequestNotifyLedCommand led:
                    return led.Blink ? "LED blinking" : "LED steady";
                case SetRequestRebootCommand:
                    device.Destinations.Clear();
                    return "reboot";
                case SetRequestUnlockCodeCommand u:
                    device.UnlockCode = u.UnlockCode;
                    return $"unlock code {u.UnlockCode:X8}";
                case SetRequestNameCommand n:
                    device.Name = n.Name;
                    return $"name {n.Name}";
                case SetRequestVirtualMachineCommand vm:
                    device.VirtualMachine = vm.Connect ? vm.Name : null;
                    return vm.Connect ? $"virtual machine {vm.Name} at {vm.Address} as {vm.User}" : $"virtual machine {vm.Name} dropped";
                case SetRequestVsfApplyCommand a:
                    device.AppliedConfiguration = a.Index;
                    return $"scalable configuration {a.Index} ({device.ScalableConfigurations.ElementAtOrDefault((int)a.Index)}) applied";
                case SetRequestUpdateDataCommand u:
                    if (u.Offset == 0)
                    {
                        device.Firmware = new MemoryStream();
                    }
                    device.Firmware.Write(u.Data);
                    return $"firmware {u.Offset + u.Data.Length}/{u.Total} bytes";
                case SetRequestUpdateFinishCommand f:
                    var firmware = device.Firmware.ToArray();
                    if (firmware.Length >= 4)
                    {
                        device.SavedVersion = BitConverter.ToUInt32(firmware, 0);
                        device.Firmware = new MemoryStream();
                    }
                    if (f.Activate && device.SavedVersion != 0)
                    {
                        device.FirmwareVersion = device.SavedVersion;
                        device.SavedVersion = 0;
                    }
                    return $"firmware saved {device.SavedVersion:X8}, running {device.FirmwareVersion:X8}";
                default:
                    return $"set request {set.SubCommand}";
            }
        }

        /// <summary>
        /// Sends "&lt;id&gt; &lt;kind&gt; &lt;fields…&gt;" as an inform request, kind being the class name without InformRequest and Command.
        /// </summary>
        public string SendInformRequest(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var type = typeof(InformRequestBaseCommand).Assembly.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(InformRequestBaseCommand))
                && words.Length > 1 && t.Name.Replace("InformRequest", "").Replace("Command", "").Equals(words[1], StringComparison.OrdinalIgnoreCase));
            if (type == null || manager == null || !ulong.TryParse(words[0], out ulong id))
            {
                return "not sent: give <id> <kind> <fields…> once the manager has asked for the status";
            }
            var command = (InformRequestBaseCommand)Activator.CreateInstance(type);
            command.DeviceID = id;
            var fields = type.GetProperties().Where(p => p.CanWrite && p.DeclaringType == type).OrderBy(p => p.MetadataToken).ToList();
            for (int i = 0; i < fields.Count && i + 2 < words.Length; i++)
            {
                fields[i].SetValue(command, Convert.ChangeType(words[i + 2], fields[i].PropertyType));
            }
            socket.Send(command.ToBytes(), manager);
            return $"sent {type.Name} from {id}";
        }
    }
}
