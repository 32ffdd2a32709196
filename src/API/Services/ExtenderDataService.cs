/*
 * Keeps the database's extender rows in step with a live collection of KVM extenders. Once
 * RegisterAssociatedCollectionChangedEvent hooks a manager's AssociatedExtenders collection, each
 * added extender is stored if its id is new and watched for Name, Hardware and AccessMode changes.
 * Each removed extender is deleted together with its settings and group memberships. Init reads
 * every stored row, fills in settings for rows that lack them, and maps each row to the extender
 * class its Hardware value selects. Every database operation opens its own short-lived
 * SwitchingManagerContext, so the injected mapper is the only state shared between calls.
 */
using API.Interfaces;
using AutoMapper;
using Database;
using Database.Model;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using log4net;
using log4net.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http.Features;

namespace API.Services
{
    public class ExtenderDataService : IExtenderDataService
    {
        #region Fields

        /// <summary>
        /// Converts between the database Extender entity and the protocol extender types, in both
        /// directions.
        /// </summary>
        private readonly IMapper mapper;

        #endregion Fields

        #region Constructors

        public ExtenderDataService(IMapper mapper)
        {
            this.mapper = mapper ?? throw new ArgumentNullException();
        }

        #endregion Constructors

        #region Methods

        public IEnumerable<BaseKvmExtender> Init()
        {
            return GetAllExtenders();
        }

        public void Remove(ulong extenderId)
        {
            using (var context = new SwitchingManagerContext())
            {
                // Settings is included so it can be deleted along with the extender in the same
                // save.
                var result = context.Extenders.Include(e => e.Settings).SingleOrDefault(e => e.Id == extenderId);

                if (result != null)
                {
                    context.Extenders.Remove(result);
                    if (result.Settings != null)
                    {
                        context.Settings.Remove(result.Settings);
                    }

                    // Loads every group with its extender list so the deleted id can be dropped
                    // from each membership; the single SaveChanges below then commits the
                    // extender, settings and group changes together.
                    RemoveFromGroup(context.Groups.Include(e => e.Extenders).ToList(), extenderId);

                    context.SaveChanges();
                }
            }
        }

        public void RemoveFromGroup(List<Group> groups, ulong extenderId)
        {
            foreach (var group in groups)
            {
                // Matches are copied into a list first, because removing from group.Extenders
                // while enumerating it would throw.
                var result = group.Extenders.Where(e => e.Id == extenderId).ToList();
                if (result != null && result.Count > 0)
                {
                    foreach (var g in result)
                    {
                        group.Extenders.Remove(g);
                    }
                }
            }
        }

        public void AddIfNotExist(BaseKvmExtender extender)
        {
            Extender dbExtender = null;

            try
            {
                // A mapping failure is printed and leaves dbExtender null, so nothing is inserted
                // below.
                dbExtender = mapper.Map<Extender>(extender);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            using (var context = new SwitchingManagerContext())
            {
                // ExtenderID must have a value here; an existing row with the same id is left
                // unchanged.
                var result = context.Extenders.Include(e => e.Settings).SingleOrDefault(e => e.Id == extender.ExtenderID.Value);

                if (result == null)
                {
                    if (dbExtender != null)
                    {
                        context.Extenders.Add(dbExtender);
                        context.SaveChanges();
                    }
                }
            }
        }

        private List<BaseKvmExtender> GetAllExtenders()
        {
            var all = GetAllLocalExtenders();
            return MapAll(all);
        }

        /// <summary>
        /// Returns all stored extenders with their settings loaded. Any row found without a
        /// Settings row is given the name Migration, a new default Settings and a fixed Hardware
        /// value, and is saved before returning, so callers receive the updated entities.
        /// </summary>
        public List<Extender> GetAllLocalExtenders()
        {
            List<Extender> result;

            using (var context = new SwitchingManagerContext())
            {
                result = context.Extenders.Include(e => e.Settings).ToList();

                var withoutSettings = result.Where(e => e.Settings == null).ToList();

                if (withoutSettings.Count() > 0)
                {
                    foreach (var m in withoutSettings)
                    {
                        m.Name = "Migration";
                        m.Settings = new Settings();
                        m.Hardware = 6520832u;
                    }

                    context.SaveChanges();
                }
            }

            return result;
        }

        private List<BaseKvmExtender> MapAll(List<Extender> list)
        {
            var result = new List<BaseKvmExtender>();
            foreach (var extender in list)
            {
                // The stored Hardware value decides the concrete extender class, and the
                // runtime-typed Map overload builds an instance of that class rather than of one
                // fixed type.
                var targetType = KvmExtenderManager.GetExtenderType(extender.Hardware);
                var newExtender = mapper.Map(extender, typeof(Extender), targetType) as BaseKvmExtender;
                result.Add(newExtender);
            }
            return result;
        }

        /// <summary>
        /// Returns NoName when the id is not found or the stored name is null or empty.
        /// </summary>
        public string GetNameById(ulong extenderId)
        {
            var extender = GetExtenderById(extenderId);

            if (extender != null)
            {
                if (!string.IsNullOrEmpty(extender.Name))
                {
                    return extender.Name;
                }
            }

            return "NoName";
        }

        /// <summary>
        /// Settings is loaded eagerly because the context is disposed before the caller uses the
        /// entity.
        /// </summary>
        public Extender GetExtenderById(ulong extenderId)
        {
            using (var context = new SwitchingManagerContext())
            {
                var result = context.Extenders.Include(e => e.Settings).SingleOrDefault(e => e.Id == extenderId);
                return result;
            }
        }

        /// <summary>
        /// Only extenders added after this call are persisted and watched; items already in the
        /// collection get no PropertyChanged handler.
        /// </summary>
        public void RegisterAssociatedCollectionChangedEvent(IExtenderService manager)
        {
            manager.AssociatedExtenders.CollectionChanged += AssociatedExtenders_CollectionChanged;
        }

        private void AssociatedExtenders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // New extenders are stored first and then subscribed, so later property changes find a
            // row to update.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    foreach (BaseKvmExtender extender in e.NewItems)
                    {
                        AddIfNotExist(extender);
                        extender.PropertyChanged += PropertyChanged;
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    foreach (BaseKvmExtender extender in e.OldItems)
                    {
                        // Deletes the row and unsubscribes, so a removed extender no longer writes
                        // its changes to the database.
                        Remove(extender.ExtenderID.Value);
                        extender.PropertyChanged -= PropertyChanged;
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!!!!!Reset ");
            }
        }

        /// <summary>
        /// Renames the multihead group with the given Guid; an unknown Guid or an unchanged name
        /// causes no save.
        /// </summary>
        public void UpdateMultiHeadGroupName(Guid guid, string name)
        {
            using (var context = new SwitchingManagerContext())
            {
                var result = context.MultiheadGroups.SingleOrDefault(e => e.Guid == guid);

                if (result != null)
                {
                    if (result.Name != name)
                    {
                        result.Name = name;
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as UpdateMultiHeadGroupName, but for the
        /// MouseGlideSwitchConfigurations table.
        /// </summary>
        public void UpdateMGSName(Guid guid, string name)
        {
            using (var context = new SwitchingManagerContext())
            {
                var result = context.MouseGlideSwitchConfigurations.SingleOrDefault(e => e.Guid == guid);

                if (result != null)
                {
                    if (result.Name != name)
                    {
                        result.Name = name;
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Routes an extender's change notification by property name to a writer that opens its own
        /// context. Names other than Name, Hardware and AccessMode are ignored, as are senders that
        /// are not a BaseKvmExtender.
        /// </summary>
        public void PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                var extender = sender as BaseKvmExtender;
                if (extender != null)
                {
                    // A null or empty name is not written, so the stored name is kept.
                    if (!string.IsNullOrEmpty(extender.Name))
                    {
                        NameChanged(extender.ExtenderID.Value, extender.Name);
                    }
                }
            }

            if (e.PropertyName == "Hardware")
            {
                var extender = sender as BaseKvmExtender;
                if (extender != null)
                {
                    HardwareChanged(extender.ExtenderID.Value, extender.Hardware);
                }
            }

            if (e.PropertyName == "AccessMode")
            {
                var extender = sender as BaseKvmExtender;
                if (extender != null)
                {
                    // The AccessMode enum is stored as its integer value in the Settings row.
                    AccessModeChanged(extender.ExtenderID.Value, (int)extender.AccessMode);
                }
            }
        }

        public void NameChanged(ulong extenderId, string newName)
        {
            using (var context = new SwitchingManagerContext())
            {
                var result = context.Extenders.Include(ext => ext.Settings).SingleOrDefault(e => e.Id == extenderId);

                if (result != null)
                {
                    if (result.Name != newName)
                    {
                        result.Name = newName;
                    }
                }

                // SaveChanges runs even when no row was found or nothing changed; EF Core then has
                // nothing pending to write.
                context.SaveChanges();
            }
        }

        public void HardwareChanged(ulong extenderId, uint newHardware)
        {
            using (var context = new SwitchingManagerContext())
            {
                var result = context.Extenders.Include(ext => ext.Settings).SingleOrDefault(e => e.Id == extenderId);

                if (result != null)
                {
                    // A hardware value of 0 is ignored: if 5 is stored and the extender reports 0,
                    // the database keeps 5.
                    if (newHardware != 0 && result.Hardware != newHardware)
                    {
                        result.Hardware = newHardware;
                    }
                }

                context.SaveChanges();
            }
        }

        public void AccessModeChanged(ulong extenderId, int accessmode)
        {
            using (var context = new SwitchingManagerContext())
            {
                var result = context.Extenders.Include(ext => ext.Settings).SingleOrDefault(e => e.Id == extenderId);

                if (result != null)
                {
                    // Rows without Settings are skipped here; missing settings are created only in
                    // GetAllLocalExtenders.
                    if (result.Settings != null)
                    {
                        if(result.Settings.AccessMode != accessmode)
                        {
                            result.Settings.AccessMode = accessmode;
                        }
                    }
                }

                context.SaveChanges();
            }
        }

        public void SettingChanged(BaseKvmExtender kvmextender)
        {
        }

        #endregion Methods
    }
}
