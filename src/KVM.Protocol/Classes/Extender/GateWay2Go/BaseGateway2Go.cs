using KVM.Protocol.Classes.Extender.FlexLine;

namespace KVM.Protocol.Classes.Extender.GateWay2Go
{
    /// <summary>
    /// A flex extender at a console that connects it to a virtual machine.
    /// </summary>
    public class BaseGateway2Go : BaseFlexKvmExtender
    {
    }
}
