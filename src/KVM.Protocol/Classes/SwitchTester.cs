/*
 * Runs a switching test on the extenders that are active now. It records each remote's video
 * partner, connects every active remote to every active local in turn, and then reconnects each
 * remote to its recorded local, or disconnects it if it had none.
 */
using KVM.Protocol.Classes.Extender;
using System.Linq;

namespace KVM.Protocol.Classes
{
    public static class SwitchTester
    {
        /// <summary>
        /// Switches every active remote to every active local in turn, then restores the connections from before.
        /// </summary>
        public static string StartSwitchTest()
        {
            var extenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Where(e => e.Active).ToList();
            var remotes = extenders.Where(e => e.IsRemote).ToList();
            var locals = extenders.Where(e => !e.IsRemote).ToList();
            if (remotes.Count == 0 || locals.Count == 0)
            {
                return "Nothing to switch: the test needs an active local and an active remote extender";
            }
            // This is recorded before the loops because every DoConnect below changes
            // VideoPartner.
            var before = remotes.ToDictionary(r => r, r => r.VideoPartner as BaseKvmExtender);
            int switches = 0;
            foreach (var remote in remotes)
            {
                foreach (var local in locals)
                {
                    local.DoConnect(remote);
                    // Example: 3 remotes and 2 locals give 6 switches.
                    switches++;
                }
            }
            foreach (var (remote, local) in before)
            {
                if (local != null)
                {
                    local.DoConnect(remote);
                }
                else
                {
                    remote.Disconnect(true, false);
                }
            }
            return $"Switch test finished: {switches} switches";
        }
    }
}
