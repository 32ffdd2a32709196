/*
 * Contract for the singleton extender data service. Startup calls
 * RegisterAssociatedCollectionChangedEvent first, then adds the extenders returned by Init to the
 * manager.
 */
using KVM.Protocol.Classes.Extender;
using System;
using System.Collections.Generic;

namespace API.Interfaces
{
    public interface IExtenderDataService
    {
        IEnumerable<BaseKvmExtender> Init();
        string GetNameById(ulong extenderId);
        void RegisterAssociatedCollectionChangedEvent(IExtenderService manager);
        void UpdateMultiHeadGroupName(Guid guid, string name);
    }
}
