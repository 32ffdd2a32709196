using KVM.Protocol.Update;

namespace KVM.Protocol.Classes.Extender.MX
{
    public abstract class BaseMXKvmExtender : BaseKvmExtender, IMouseGlideNSwitchExtender
    {
        /// <summary>
        /// Sends the firmware (if the update holds one) and runs it.
        /// </summary>
        public void SendAndExecuteUpdate(KvmUpdate update, bool waitForCompletion)
        {
            // This always activates; an update without data sends only the finish command. Wait
            // blocks the caller until the transfer ends.
            var transfer = Transfer(update, true);
            if (waitForCompletion)
            {
                transfer.Wait();
            }
        }
    }

    public class MXKvmLocalExtender : BaseMXKvmExtender
    {
    }

    public class MXKvmRemoteExtender : BaseMXKvmExtender
    {
    }
}
