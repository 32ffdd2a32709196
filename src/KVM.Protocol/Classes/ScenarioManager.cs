/*
 * Stores and replays sets of extender connections for one user at a time, using
 * SwitchingManagerContext for storage and ExtenderManager for the live extenders.
 * SaveActualScenario takes the current remote-to-local pairings, turns them into Connection rows
 * and passes them to SaveSubScenario, which refuses a second scenario with the same name for the
 * same user. ApplyScenario loads a scenario with its connections and writes each one back onto the
 * matching live extenders before connecting them, and DeleteScenario removes a stored scenario.
 * Each method opens its own context and disposes it before returning, so no tracked entities are
 * shared between calls.
 */
using Database;
using Database.Model;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.EnumCollection;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace KVM.Protocol.Classes
{
    /// <summary>
    /// Saved sets of connections, each kept for the user who saved it. Results are HTTP status codes.
    /// </summary>
    public class ScenarioManager
    {
        /// <summary>
        /// The methods return these as plain ints. Only SaveSubScenario and SaveActualScenario can
        /// return 409, and only ApplyScenario and DeleteScenario can return 404.
        /// </summary>
        private const int Ok = 200, NotFound = 404, Conflict = 409;

        public List<Scenario> GetAllScenarios(long userID)
        {
            using (var db = new SwitchingManagerContext())
            {
                // Include loads each scenario's Connections with it, and ToList runs the query
                // before the context is disposed. A user with no scenarios gets an empty list.
                return db.Scenarios.Include(s => s.Connections).Where(s => s.UserId == userID).ToList();
            }
        }

        /// <summary>
        /// Saves every current connection with its channels and access mode.
        /// </summary>
        public int SaveActualScenario(string name, long userID)
        {
            // A remote counts only when its VideoPartner is a BaseKvmExtender, so remotes without
            // a partner are skipped. Channel flags come from the local side and the access mode
            // from the remote. Example: two remotes watching one local give two rows with the same
            // LocalId.
            var connections = KvmProtocol.ExtenderManager.AssociatedExtenders
                .Where(e => e.IsRemote && e.VideoPartner is BaseKvmExtender)
                .Select(remote => (Remote: remote, Local: (BaseKvmExtender)remote.VideoPartner))
                .Select(pair => new Connection
                {
                    LocalId = pair.Local.Id,
                    RemoteId = pair.Remote.Id,
                    AccessMode = (int)pair.Remote.AccessMode,
                    ConnectVideo0 = pair.Local.ConnectChanelVideo,
                    ConnectVideo1 = pair.Local.ConnectChanelVideo1,
                    ConnectUsbHid = pair.Local.ConnectChanelUSBHID,
                    ConnectUsb2 = pair.Local.ConnectChanelUSB2,
                    ConnectSound = pair.Local.ConnectChanelAudio,
                    ConnectRs232 = pair.Local.ConnectChanelSerial
                }).ToList();
            // The new Scenario has no UserId yet; SaveSubScenario sets it.
            return SaveSubScenario(new Scenario { Name = name, Connections = connections }, userID);
        }

        /// <summary>
        /// Saves the given connections under the scenario's name (409 when the user has one by that name).
        /// </summary>
        public int SaveSubScenario(Scenario scenario, long userID)
        {
            using (var db = new SwitchingManagerContext())
            {
                // Names are unique per user only, so two users may each save a scenario with the
                // same name.
                if (db.Scenarios.Any(s => s.UserId == userID && s.Name == scenario.Name))
                {
                    return Conflict;
                }
                // This overwrites whatever UserId the caller put on the scenario, so the row
                // always belongs to userID.
                scenario.UserId = userID;
                db.Scenarios.Add(scenario);
                db.SaveChanges();
                return Ok;
            }
        }

        /// <summary>
        /// Sets each connection's channels and access mode and connects it.
        /// </summary>
        public int ApplyScenario(string id)
        {
            Scenario scenario;
            // The result of TryParse is not checked. An id that does not parse leaves key at 0,
            // and the query then looks for a scenario with Id 0.
            ulong.TryParse(id, out ulong key);
            using (var db = new SwitchingManagerContext())
            {
                // The context is disposed at the end of this block, so the connections must be
                // loaded here with Include to be read in the loop below.
                scenario = db.Scenarios.Include(s => s.Connections).FirstOrDefault(s => s.Id == key);
            }
            if (scenario == null)
            {
                return NotFound;
            }
            var manager = KvmProtocol.ExtenderManager;
            foreach (var connection in scenario.Connections)
            {
                // Extenders are matched by Id among the current AssociatedExtenders. A connection
                // whose local or remote is not found is skipped without any error, and the method
                // still returns 200.
                var local = manager.AssociatedExtenders.FirstOrDefault(e => e.Id == connection.LocalId);
                var remote = manager.AssociatedExtenders.FirstOrDefault(e => e.Id == connection.RemoteId);
                if (local == null || remote == null)
                {
                    continue;
                }
                // These fields mirror where SaveActualScenario read them: channel flags on the
                // local and access mode on the remote. They are all set before DoConnect runs.
                local.ConnectChanelVideo = connection.ConnectVideo0;
                local.ConnectChanelVideo1 = connection.ConnectVideo1;
                local.ConnectChanelUSBHID = connection.ConnectUsbHid;
                local.ConnectChanelUSB2 = connection.ConnectUsb2;
                local.ConnectChanelAudio = connection.ConnectSound;
                local.ConnectChanelSerial = connection.ConnectRs232;
                remote.AccessMode = (AccessModes)connection.AccessMode;
                local.DoConnect(remote);
            }
            // The result is 200 even when every connection was skipped.
            return Ok;
        }

        public int DeleteScenario(string id)
        {
            // As in ApplyScenario, an id that does not parse gives key 0.
            ulong.TryParse(id, out ulong key);
            using (var db = new SwitchingManagerContext())
            {
                // Connections are included so they are loaded into the context with the scenario
                // before it is removed.
                var scenario = db.Scenarios.Include(s => s.Connections).FirstOrDefault(s => s.Id == key);
                if (scenario == null)
                {
                    return NotFound;
                }
                db.Scenarios.Remove(scenario);
                db.SaveChanges();
                return Ok;
            }
        }
    }
}
