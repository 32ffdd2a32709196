using KVM.Protocol.Classes.Extender;
using KVM.Protocol.ControlProtocolCommands.SetRequest;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KVM.Protocol.Classes
{
    /// <summary>
    /// The virtual machines a gateway can connect a console to, read from the VM file in the settings folder:
    /// a JSON list of credentials [{"Name": …, "Address": …, "User": …, "Password": …}].
    /// </summary>
    public static class VirtualMachineManager
    {
        public const string FileName = "virtual_machines.json";

        /// <summary>
        /// CreateVMs replaces the whole list, which drops every gateway assignment.
        /// </summary>
        public static List<VirtualMachine> VirtualMachines { get; private set; } = new List<VirtualMachine>();

        /// <summary>
        /// Reads the VM file; no file, no virtual machines.
        /// </summary>
        public static void CreateVMs()
        {
            string file = GlobalSettings.GetSettingsFilePath(FileName);
            // A file holding only "null" also ends up as an empty list through the ?? below.
            var credentials = File.Exists(file) ? JsonConvert.DeserializeObject<List<VirtualMachineCredentials>>(File.ReadAllText(file)) : null;
            VirtualMachines = (credentials ?? new List<VirtualMachineCredentials>()).Select(c => new VirtualMachine { VirtualMachineCredentials = c }).ToList();
        }

        /// <summary>
        /// A VM is free exactly when no gateway holds it.
        /// </summary>
        public static List<VirtualMachine> GetFreeVirtualMachines() => VirtualMachines.Where(vm => vm.Gateway == null).ToList();

        /// <summary>
        /// Sends the gateway the VM's credentials; the VM is then taken by it.
        /// </summary>
        public static void ConnectGwToVirtualMachine(string gatewayId, string virtualMachineName)
        {
            var gateway = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(e => e.Id == gatewayId);
            // Matched by name; when names repeat, only the first entry is reachable.
            var vm = VirtualMachines.FirstOrDefault(v => v.VirtualMachineCredentials.Name == virtualMachineName);
            if (gateway == null || vm == null)
            {
                return;
            }
            // A gateway holds at most one VM. Its earlier VMs are only freed in memory; no
            // disconnect command is sent for them.
            foreach (var other in VirtualMachines.Where(v => v.Gateway == gateway))
            {
                other.Gateway = null;
            }
            var c = vm.VirtualMachineCredentials;
            // The command is sent before the VM is marked as taken. If another gateway held this
            // VM, the assignment moves here without a command to that gateway.
            gateway.Send(new SetRequestVirtualMachineCommand { Connect = true, Name = c.Name, Address = c.Address, User = c.User, Password = c.Password });
            vm.Gateway = gateway;
        }

        /// <summary>
        /// Tells the VM's gateway to drop it and frees the VM.
        /// </summary>
        public static void DisconnectGwAndVirtualMachine(string virtualMachineName)
        {
            var vm = VirtualMachines.FirstOrDefault(v => v.VirtualMachineCredentials.Name == virtualMachineName);
            if (vm?.Gateway == null)
            {
                return;
            }
            // The disconnect command carries only the name; the other credential fields keep their
            // defaults.
            vm.Gateway.Send(new SetRequestVirtualMachineCommand { Connect = false, Name = virtualMachineName });
            vm.Gateway = null;
        }
    }

    public class VirtualMachine
    {
        public VirtualMachineCredentials VirtualMachineCredentials { get; set; }
        public BaseKvmExtender Gateway { get; set; }
    }

    public class VirtualMachineCredentials
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
