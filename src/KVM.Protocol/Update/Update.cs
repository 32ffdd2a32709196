using System.IO;

namespace KVM.Protocol.Update
{
    /// <summary>
    /// A firmware update. A firmware file carries its version in its first four bytes (little endian);
    /// an update without a file activates the firmware the extender holds.
    /// </summary>
    public class BaseKvmUpdate
    {
        public BaseKvmUpdate()
        {
        }

        /// <summary>
        /// The whole file is read into memory, and a missing or unreadable file throws here.
        /// </summary>
        public BaseKvmUpdate(string file)
        {
            Data = File.ReadAllBytes(file);
        }

        /// <summary>
        /// This is null when the update was made without a file.
        /// </summary>
        public byte[] Data { get; }
    }

    public class KvmUpdate : BaseKvmUpdate
    {
        public KvmUpdate()
        {
        }

        public KvmUpdate(string file) : base(file)
        {
        }
    }

    public enum UpdateRequest
    {
        SendUpdate = 0,
        SendAndActivate = 1,
        ActivateUpdate = 2
    }

    public enum UpdateStatus
    {
        None,
        Transferring,
        Saved,
        Activated,
        Failed
    }
}
