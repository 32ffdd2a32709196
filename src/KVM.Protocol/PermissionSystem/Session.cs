/*
 * Records each remote's use of locals in a static list guarded by a lock on that list. Connected
 * finds the remote's open session, or opens one and stamps the logged-in user. It then records the
 * new partner with a "Connected" entry. Closed adds a "Disconnected" entry for the last partner
 * and marks the session closed with a reason and a stop time. A remote has at most one open
 * session, and closed ones stay in the list until Clear.
 */
using KVM.Protocol.Classes.Extender;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KVM.Protocol.PermissionSystem
{
    /// <summary>
    /// A remote extender's use of locals, from its first connection until it is disconnected.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Day first, 24-hour clock. The entries use the same pattern for their time stamps.
        /// </summary>
        private const string DateFormat = "dd.MM.yyyy HH:mm:ss";
        private static readonly List<Session> Sessions = new List<Session>();

        private Session(BaseKvmExtender remote)
        {
            Remote = remote;
            Start = DateTime.Now;
        }

        public static List<Session> SessionsGetter
        {
            get
            {
                lock (Sessions)
                {
                    // The list is copied under the lock, but the Session objects in it are shared.
                    return Sessions.ToList();
                }
            }
        }

        private BaseKvmExtender Remote { get; }
        public string RemoteExtenderName => Remote.Name;
        public string CurrentPartnerExtenderName { get; private set; }
        public string SessionUserName { get; private set; } = string.Empty;
        public bool SessionClosed { get; private set; }
        public string ReasonforClosing { get; private set; } = string.Empty;
        private DateTime Start { get; }
        private DateTime? Stop { get; set; }
        public string StartDateString => Start.ToString(DateFormat);
        public string StopDateString => Stop?.ToString(DateFormat) ?? string.Empty;
        public List<ExtenderSessionEntry> EntryHistory { get; } = new List<ExtenderSessionEntry>();

        /// <summary>
        /// Opens a session for the remote, or adds a switch to its open one.
        /// </summary>
        public static void Connected(BaseKvmExtender remote, BaseKvmExtender local)
        {
            lock (Sessions)
            {
                // Compares the remote by reference and skips closed sessions, so connecting after
                // Closed starts a new session.
                var session = Sessions.FirstOrDefault(s => s.Remote == remote && !s.SessionClosed);
                if (session == null)
                {
                    // The user name is taken only when a session opens, so later logins don't
                    // change it.
                    session = new Session(remote) { SessionUserName = remote.LoggedInUser ?? string.Empty };
                    Sessions.Add(session);
                }
                // A switch within an open session overwrites the partner and adds no
                // "Disconnected" entry for the previous local.
                session.CurrentPartnerExtenderName = local.Name;
                session.EntryHistory.Add(new ExtenderSessionEntry(local.Name, "Connected"));
            }
        }

        /// <summary>
        /// Closes the remote's open session.
        /// </summary>
        public static void Closed(BaseKvmExtender remote, string reason)
        {
            lock (Sessions)
            {
                var session = Sessions.FirstOrDefault(s => s.Remote == remote && !s.SessionClosed);
                if (session != null)
                {
                    // The disconnect is recorded against the last partner. A remote without an
                    // open session is ignored.
                    session.EntryHistory.Add(new ExtenderSessionEntry(session.CurrentPartnerExtenderName, "Disconnected"));
                    session.SessionClosed = true;
                    session.ReasonforClosing = reason;
                    session.Stop = DateTime.Now;
                }
            }
        }

        public static void Clear()
        {
            lock (Sessions)
            {
                Sessions.Clear();
            }
        }
    }

    public class ExtenderSessionEntry
    {
        public ExtenderSessionEntry(string extender, string type)
        {
            Extender = extender;
            TypeString = type;
            // Uses local time in the same day-first format as the session dates.
            TimeStampString = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        }

        public string Extender { get; }
        public string TimeStampString { get; }
        public string TypeString { get; }
    }
}
