namespace KVM.Protocol.Classes.Extender
{
    /// <summary>
    /// The basic extender family (also what a migrated database entry becomes).
    /// </summary>
    public class BaseEasyKvmExtender : BaseKvmExtender
    {
    }
}
