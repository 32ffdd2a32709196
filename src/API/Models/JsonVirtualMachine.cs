using KVM.Protocol.Classes;

namespace API.Models
{
    /// <summary>
    /// Api Model for virtual machine details
    /// </summary>
    public class JsonVirtualMachine
    {
        public VirtualMachineCredentials VirtualMachineCredentials { get; set; }
        /// <summary>
        /// The gateway uses the generic extender model, including its Info and Settings.
        /// </summary>
        public ExtenderJson Gateway { get; set; }
    }
}
