/*
 * Polls every PollInterval for the PIDs logged in and the session each one is in, compares that
 * with the snapshot in _known, and turns each difference into notification events. Start begins
 * the timer. Update builds all events first, replaces the snapshot, and only then hands each event
 * to Notify for every online PID except the one the event is about. The host supplies the online
 * and session callbacks and Notify; without Notify, passes still update the snapshot but send
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using cyvovel.Quazal;

namespace cyvovel.Services
{
    /// <summary>
    /// Tells the logged in players about each other: who came online, who went offline and
    /// who entered or left a session, as Quazal notification events.
    /// </summary>
    public sealed class FriendEventsService
    {
        /// <summary>How often logged in players are checked and told about changes.</summary>
        public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        /// <summary>The event types of a friend list change and of a friend's presence change.</summary>
        public const uint FriendListChanged = 1000;
        public const uint FriendPresence = 5000;

        /// <summary>The event types of a friend entering and leaving a session; the parameter
        /// carries the session id.</summary>
        public const uint FriendJoinedSession = 1001000;
        public const uint FriendLeftSession = 1001001;

        /// <summary>
        /// Returns false when the PID is in no session; Update keeps only sessionId and ignores
        /// typeId.
        /// </summary>
        public delegate bool SessionLookup(uint pid, out uint typeId, out uint sessionId);

        private readonly Func<IEnumerable<uint>> _online;
        private readonly SessionLookup _session;
        private readonly object _lock = new object();
        /// <summary>
        /// Maps each PID to its session id (0 for none) as of the last pass; each new pass is
        /// measured against it.
        /// </summary>
        private readonly Dictionary<uint, uint> _known = new Dictionary<uint, uint>();
        private Timer _timer;

        /// <param name="online">the PIDs logged in right now.</param>
        /// <param name="session">the player's session, if any: its type id and its id.</param>
        public FriendEventsService(Func<IEnumerable<uint>> online, SessionLookup session)
        {
            _online = online;
            _session = session;
        }

        /// <summary>Sends an event to the games logged in under a PID.</summary>
        public Func<uint, byte[], bool> Notify { get; set; }

        public void Start()
        {
            // Exceptions are caught inside the callback so they are logged instead of escaping the
            // timer thread; the first pass runs one interval after Start.
            _timer = new Timer(_ =>
            {
                try { Update(); }
                catch (Exception e) { Log.Error("friend events: " + e); }
            }, null, PollInterval, PollInterval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>A Quazal notification: source PID, notification type, source PID, parameter,
        /// empty data string, no buffer.</summary>
        public static byte[] Event(uint pid, uint type, uint param2)
        {
            // Example: Event(4097, FriendPresence, 1) writes 4097, 5000, 4097, 1, an empty string
            // and 0, in QuazalWriter's encoding.
            return new QuazalWriter().U32(pid).U32(type).U32(pid).U32(param2).String("").U32(0).ToArray();
        }

        /// <summary>One pass: compares the logged in players with the last pass and tells the
        /// other logged in players about each online/offline change and each session start/end.</summary>
        public void Update()
        {
            // The lock keeps passes from overlapping when a timer callback runs long, and
            // serializes direct calls to Update.
            lock (_lock)
            {
                Dictionary<uint, uint> online = new Dictionary<uint, uint>();
                // A null from the callback counts as nobody online, so every known PID goes
                // offline.
                foreach (uint pid in _online() ?? new uint[0])
                {
                    uint typeId;
                    uint sessionId;
                    // 0 encodes "no session".
                    online[pid] = _session(pid, out typeId, out sessionId) ? sessionId : 0;
                }
                List<KeyValuePair<uint, byte[]>> events = new List<KeyValuePair<uint, byte[]>>();

                foreach (KeyValuePair<uint, uint> offline in _known)
                {
                    if (online.ContainsKey(offline.Key))
                        continue;
                    // A player who drops while in a session first leaves that session, then gets
                    // presence 0 and list-changed 0.
                    if (offline.Value != 0)
                        events.Add(Pair(offline.Key, Event(offline.Key, FriendLeftSession, offline.Value)));
                    events.Add(Pair(offline.Key, Event(offline.Key, FriendPresence, 0)));
                    events.Add(Pair(offline.Key, Event(offline.Key, FriendListChanged, 0)));
                    Log.Info("friend events: PID " + offline.Key + " went offline");
                }
                foreach (KeyValuePair<uint, uint> now in online)
                {
                    uint was;
                    // For a PID that is new, was stays 0, so the code below only joins and never
                    // leaves.
                    bool known = _known.TryGetValue(now.Key, out was);
                    if (!known)
                    {
                        // Newcomers get list-changed and then presence, both with parameter 1,
                        // followed by a join if they are already in a session.
                        events.Add(Pair(now.Key, Event(now.Key, FriendListChanged, 1)));
                        events.Add(Pair(now.Key, Event(now.Key, FriendPresence, 1)));
                        Log.Info("friend events: PID " + now.Key + " came online");
                    }
                    // Example: a move from session 7 to 9 sends leave(7) and then join(9); a move
                    // from 0 to 9 sends only join(9).
                    if (!known || was != now.Value)
                    {
                        if (was != 0)
                            events.Add(Pair(now.Key, Event(now.Key, FriendLeftSession, was)));
                        if (now.Value != 0)
                            events.Add(Pair(now.Key, Event(now.Key, FriendJoinedSession, now.Value)));
                        if (was != 0 || now.Value != 0)
                            Log.Info("friend events: PID " + now.Key + " session " + was + " -> " + now.Value);
                    }
                }
                // The snapshot is replaced before sending, so it stays current even when Notify is
                // null.
                _known.Clear();
                foreach (KeyValuePair<uint, uint> entry in online)
                    _known[entry.Key] = entry.Value;

                if (Notify == null)
                    return;
                // Every event goes to every other online PID and never back to its source; players
                // who went offline in this pass are not in online and receive nothing.
                foreach (KeyValuePair<uint, byte[]> entry in events)
                    foreach (uint pid in online.Keys)
                        if (pid != entry.Key)
                            Notify(pid, entry.Value);
            }
        }

        private static KeyValuePair<uint, byte[]> Pair(uint pid, byte[] data)
        {
            return new KeyValuePair<uint, byte[]>(pid, data);
        }
    }
}
