/*
 * Marks the flex extender family, which IsFlexline tests by type; it has no members of its own.
 */
namespace KVM.Protocol.Classes.Extender.FlexLine
{
    public class BaseFlexKvmExtender : BaseKvmExtender
    {
    }
}
