using KVM.Protocol.ControlProtocolCommands.SetRequest;
using System.Collections.Generic;
using System.Linq;

namespace KVM.Protocol.Classes.Extender.MC_Scalable.Scalable
{
    /// <summary>
    /// A scalable extender: it holds configurations of its screen that it can apply.
    /// </summary>
    public class SCKvmExtender : BaseKvmExtender, IMouseGlideNSwitchExtender
    {
        public List<ScalableConfiguration> ScalableConfigurations { get; } = new List<ScalableConfiguration>();

        /// <summary>
        /// Takes the configurations the extender reports; a known index keeps its (maybe renamed) name.
        /// </summary>
        internal void UpdateConfigurations(string[] names)
        {
            // The index is the position in names. Only unknown indexes are added, and entries
            // beyond names.Length are not removed.
            for (uint index = 0; index < names.Length; index++)
            {
                if (!ScalableConfigurations.Any(c => c.Index == index))
                {
                    ScalableConfigurations.Add(new ScalableConfiguration { Index = index, Name = names[index] });
                }
            }
        }

        public void ApplyVsfScenario(ScalableConfiguration configuration)
        {
            // The extender is told the index, not the name.
            Send(new SetRequestVsfApplyCommand { Index = configuration.Index });
        }
    }

    public class ScalableConfiguration
    {
        public uint Index { get; set; }
        public string Name { get; set; }
    }
}
