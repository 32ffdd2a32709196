/*
 * Marks the MC extender family, which IsMCFiber tests by type; it has no members of its own.
 */
namespace KVM.Protocol.Classes.Extender.MC_Scalable.MC
{
    public class MCKvmExtender : BaseKvmExtender
    {
    }
}
