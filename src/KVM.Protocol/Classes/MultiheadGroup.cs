using Database;
using KVM.Protocol.Classes.Extender;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using DbMultiheadGroup = Database.Model.MultiheadGroup;

namespace KVM.Protocol.Classes
{
    /// <summary>
    /// Extenders of one side that are switched together; kept in memory and in the database.
    /// </summary>
    public class MultiheadGroup
    {
        /// <summary>
        /// Shared by all callers; every access to it goes through lock(Groups).
        /// </summary>
        private static readonly List<MultiheadGroup> Groups = new List<MultiheadGroup>();

        public Guid ID { get; set; }
        public string Name { get; set; }
        public Database.Model.MultiheadGroupType Type { get; set; }
        [JsonIgnore]
        public List<IKvmExtender> Extenders { get; } = new List<IKvmExtender>();

        public void DisconnectAllConnections()
        {
            foreach (var extender in Extenders.OfType<BaseKvmExtender>())
            {
                extender.Disconnect(true, false);
            }
        }

        /// <summary>
        /// Adds a new group and saves it with its members.
        /// </summary>
        public static void Add(MultiheadGroup group)
        {
            // The group is in memory before the database save, and the save runs outside the lock.
            lock (Groups)
            {
                Groups.Add(group);
            }
            AddOrUpdateDatabase(group);
        }

        /// <summary>
        /// Saves the group's name, type and the members that have no index yet; the members point at the group.
        /// </summary>
        public static void AddOrUpdateDatabase(MultiheadGroup group)
        {
            using (var db = new SwitchingManagerContext())
            {
                // The members are loaded with the group so the check below can see which ones are
                // already stored.
                var saved = db.MultiheadGroups.Include(g => g.Extenders).FirstOrDefault(g => g.Guid == group.ID);
                if (saved == null)
                {
                    saved = new DbMultiheadGroup { Guid = group.ID };
                    db.MultiheadGroups.Add(saved);
                }
                saved.Name = group.Name;
                saved.Type = group.Type;
                for (int index = 0; index < group.Extenders.Count; index++)
                {
                    var extender = group.Extenders[index];
                    if (extender is BaseKvmExtender kvmExtender)
                    {
                        // Only BaseKvmExtender members get their back-reference set.
                        kvmExtender.MultiheadGroup = group;
                    }
                    // A member that is already stored keeps its stored Index even if it moved in
                    // the list. Members no longer in the list are not removed here;
                    // DeleteExtenderIndicesFromDatabase does that.
                    if (!saved.Extenders.Any(e => e.ExtenderId == extender.ExtenderID.Value))
                    {
                        saved.Extenders.Add(new Database.Model.ExtenderIndex { ExtenderId = extender.ExtenderID.Value, Index = index });
                    }
                }
                db.SaveChanges();
            }
        }

        public static void DeleteExtenderIndicesFromDatabase(BaseKvmExtender extender, MultiheadGroup group)
        {
            using (var db = new SwitchingManagerContext())
            {
                // Removes only this extender's rows for this group. Its rows in other groups stay.
                db.ExtenderIndexes.RemoveRange(db.ExtenderIndexes.Where(e => e.ExtenderId == extender.ExtenderID.Value && e.MultiheadGroup.Guid == group.ID));
                db.SaveChanges();
            }
        }

        public static void Delete(MultiheadGroup group)
        {
            lock (Groups)
            {
                Groups.Remove(group);
            }
            using (var db = new SwitchingManagerContext())
            {
                // The member rows are loaded too, so they are tracked when their group is removed.
                db.MultiheadGroups.RemoveRange(db.MultiheadGroups.Include(g => g.Extenders).Where(g => g.Guid == group.ID));
                db.SaveChanges();
            }
        }

        public static List<MultiheadGroup> GetAllMultiHeadGroups()
        {
            lock (Groups)
            {
                return Groups.ToList();
            }
        }

        public static MultiheadGroup GetMultiHeadGroupByID(Guid id)
        {
            lock (Groups)
            {
                return Groups.FirstOrDefault(g => g.ID == id);
            }
        }

        /// <summary>
        /// Rebuilds the groups in memory from the database.
        /// </summary>
        public static void LoadAllFromDatabase()
        {
            using (var db = new SwitchingManagerContext())
            {
                // Everything is read before memory is cleared, so a failing query leaves the
                // groups in memory as they were.
                var saved = db.MultiheadGroups.Include(g => g.Extenders).ToList();
                ClearAllConfigurations();
                foreach (var entry in saved)
                {
                    var group = new MultiheadGroup { ID = entry.Guid, Name = entry.Name, Type = entry.Type };
                    // Stored Index restores the member order. Members with no associated extender
                    // are skipped, but their rows stay in the database.
                    foreach (var index in entry.Extenders.OrderBy(e => e.Index))
                    {
                        var extender = KvmProtocol.ExtenderManager.GetAssociatedExtender((ExtenderId)index.ExtenderId);
                        if (extender != null)
                        {
                            extender.MultiheadGroup = group;
                            group.Extenders.Add(extender);
                        }
                    }
                    // Each group is added on its own, so other callers can see a partly loaded set
                    // until the loop ends.
                    lock (Groups)
                    {
                        Groups.Add(group);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the groups in memory.
        /// </summary>
        public static void ClearAllConfigurations()
        {
            lock (Groups)
            {
                // References are unset before the groups are dropped, so no extender keeps
                // pointing at a group that is gone.
                foreach (var extender in Groups.SelectMany(g => g.Extenders).OfType<BaseKvmExtender>())
                {
                    extender.MultiheadGroup = null;
                }
                Groups.Clear();
            }
        }
    }
}
