/*
 * Carries event data: a DisableWebsocket flag for redundancy changes, and a pair of local and
 * remote extender IDs.
 */
using System;

namespace KVM.Protocol.EventArguments
{
    public class ApiRedundancyChangedEventArgs : EventArgs
    {
        public bool DisableWebsocket { get; set; }
    }

    public class LocalRemoteExtenderEventArgs : EventArgs
    {
        public ulong localExtenderID { get; set; }
        public ulong remoteExtenderID { get; set; }
    }
}
