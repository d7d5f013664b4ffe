/*
 * Runs the server side of a game-session RMC protocol: players register station URLs, then create,
 * look up, update, join, leave and hand over sessions, and send and answer invitations. Handle
 * routes each request by method number to a handler that parses the parameters, changes the shared
 * tables and builds a success or error reply, or returns null when the body doesn't parse.
 * Sessions, registered URLs, pending invitations and the id counter are shared and guarded by one
 * lock. A session whose host drops out keeps running with no host until a participant calls
 * MigrateSession, or until a lookup after HostLeftTimeout drops it. Pushes to other players go
 * through Notify.
 */
using System;
using System.Collections.Generic;
using System.Text;
using cyvovel.Quazal;

namespace cyvovel.Services
{
    /// <summary>
    /// Session protocol (0x2A). Hosts create sessions with attributes, players
    /// look them up, join, leave and pass invitations. The station URLs each
    /// player registers are handed out with the sessions it hosts. When a host
    /// leaves while others are still in, a participant can take the session
    /// over; otherwise the session goes with its host.
    /// </summary>
    public sealed class GameSessionService
    {
        public const int Protocol = 0x2A;

        /// <summary>
        /// Pushes a payload to the player with the given PID. A false result is treated as "not
        /// connected": SendInvitation then withdraws that invitation, and AnswerInvitation only
        /// logs it. When it is unset, no invitations can be sent.
        /// </summary>
        public Func<uint, byte[], bool> Notify { get; set; }

        /// <summary>
        /// Returns the reply bytes for a request of this protocol. It returns null for any other
        /// protocol, for an unknown method number, and whenever a handler rejects the parameters.
        /// </summary>
        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            if (request.Protocol != Protocol) return null;
            switch (request.Method)
            {
                case 1: return CreateSession(connection, request);
                case 2: return UpdateSession(connection, request);
                // Methods 3, 5 and 23 share one parser. EndSession tells them apart by the method
                // number.
                case 3:
                case 5:
                case 23: return EndSession(connection, request);
                case 4: return MigrateSession(connection, request);
                case 6: return GetSession(connection, request);
                case 8:
                case 9: return ChangeParticipants(connection, request);
                case 12: return SendInvitation(connection, request);
                case 17:
                case 18:
                case 19: return AnswerInvitation(connection, request);
                case 21: return RegisterURLs(connection, request);
            }
            return null;
        }

        /// <summary>
        /// The most recent live session <paramref name="pid"/> hosts or takes
        /// part in.
        /// </summary>
        public bool CurrentSession(uint pid, out uint typeId, out uint sessionId)
        {
            // Session ids start at 1, so 0 here means nothing was found yet. The loop then keeps
            // the highest matching id, which is the latest session created.
            typeId = 0;
            sessionId = 0;
            lock (_lock)
            {
                foreach (Session session in _sessions.Values)
                {
                    // Sessions waiting for a takeover are not live, even for their remaining
                    // participants.
                    if (session.HostLeftAt.HasValue) continue;
                    // Example: if the PID is in sessions 3 and 7, session 7 wins whatever order
                    // the dictionary yields them in.
                    if (session.SessionId <= sessionId) continue;
                    if (session.HostPid != pid && !session.PublicParticipants.Contains(pid) &&
                        !session.PrivateParticipants.Contains(pid)) continue;
                    typeId = session.TypeId;
                    sessionId = session.SessionId;
                }
            }
            // The result is false when no live session names the PID as host or as a participant.
            return sessionId != 0;
        }

        /// <summary>
        /// The station URLs each player registered, by PID. They stay after a
        /// game.
        /// </summary>
        private readonly Dictionary<uint, List<string>> _urls = new Dictionary<uint, List<string>>();

        /// <summary>
        /// RegisterURLs (method 21): a U32 count followed by that many
        /// length-prefixed URL strings, at most 16. The address in each URL is
        /// replaced by the one the connection came from, the connection id is
        /// added where missing, and a local variant of each URL is added too.
        /// </summary>
        private byte[] RegisterURLs(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            uint count = reader.U32();
            var urls = new List<string>();
            // At most 16 URLs are read even when the count is larger. The check after the loop
            // then rejects the whole request, so nothing is stored.
            for (uint i = 0; i < count && i < 16; i++)
            {
                string url = reader.String();
                // The address the client wrote is replaced by the one its packets arrived from.
                // Example: "prudp:/address=X;port=P;type=2" becomes
                // "prudp:/address=R;port=P;type=2", where R is the remote address.
                string published = ReplaceAddress(url, connection.Remote.Address.ToString());
                // The RVCID test looks at the URL as sent, not at the rewritten one. A URL that
                // already has RVCID keeps its own value.
                if (connection.ConnectionId != 0 && url.IndexOf("RVCID=", StringComparison.Ordinal) < 0)
                    published = published + ";RVCID=" + connection.ConnectionId;
                Log.Info($"{connection}: game station URL: {url}{(published != url ? " -> " + published : "")}");
                urls.Add(published);
            }
            // A count above 16 or any trailing bytes reject the request, and the player's earlier
            // URL list stays as it was.
            if (count > 16 || reader.Remaining != 0) return null;
            var locals = new List<string>();
            foreach (string url in urls)
            {
                // Local variants are built from the rewritten URLs, so they carry the remote
                // address and any appended RVCID. A variant that matches a URL already registered,
                // or one already collected, is skipped.
                string local = LocalUrl(url);
                if (local != null && !urls.Contains(local) && !locals.Contains(local))
                    locals.Add(local);
            }
            urls.AddRange(locals);
            // Registering again replaces the player's whole list instead of merging it. The list
            // is never removed by leaving a session.
            lock (_lock) _urls[connection.Pid] = urls;
            return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
        }

        /// <summary>
        /// The URL with its first type=2 or type=3 parameter changed to type=0,
        /// or null when it has none.
        /// </summary>
        public static string LocalUrl(string url)
        {
            // Only the text after the first ":/" is split into parameters, and the scheme prefix
            // is copied back unchanged.
            int start = url.IndexOf(":/", StringComparison.Ordinal);
            if (start < 0) return null;
            string[] parts = url.Substring(start + 2).Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                // Only an exact parameter matches. "type=2" and "type=3" qualify, but "type=20" or
                // " type=2" do not. Example: "prudp:/address=R;port=P;type=3" becomes
                // "prudp:/address=R;port=P;type=0".
                if (parts[i] == "type=2" || parts[i] == "type=3")
                {
                    parts[i] = "type=0";
                    return url.Substring(0, start + 2) + string.Join(";", parts);
                }
            }
            return null;
        }

        /// <summary>The URL with the value of its address parameter replaced.</summary>
        public static string ReplaceAddress(string url, string address)
        {
            // Without an "address=" parameter, the URL comes back unchanged.
            int start = url.IndexOf("address=", StringComparison.Ordinal);
            if (start < 0) return url;
            start += "address=".Length;
            // The value runs to the next ';', or to the end of the string when address is the last
            // parameter. Example: "prudp:/address=X;port=P" with "R" gives
            // "prudp:/address=R;port=P".
            int end = url.IndexOf(';', start);
            return url.Substring(0, start) + address + (end < 0 ? "" : url.Substring(end));
        }

        /// <summary>
        /// GetSession (method 6): the type id followed by the session id, both
        /// u32. The reply carries the ids, the host PID, the host's station URLs
        /// and the session attributes. Returns null when the session is unknown.
        /// </summary>
        private byte[] GetSession(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            uint typeId = reader.U32();
            uint sessionId = reader.U32();
            if (reader.Remaining != 0) return null;
            // Find checks the type id as well, so a right session id with the wrong type id counts
            // as unknown.
            Session session = Find(connection, typeId, sessionId);
            if (session == null) return null;
            var writer = new QuazalWriter().U32(session.TypeId).U32(session.SessionId).U32(session.HostPid);
            lock (_lock)
            {
                List<string> urls;
                // A session waiting for a takeover has HostPid 0, and no URLs are normally
                // registered under PID 0. In that case the reply carries a URL count of 0 followed
                // by the attributes.
                if (!_urls.TryGetValue(session.HostPid, out urls)) urls = new List<string>();
                writer.U32((uint)urls.Count);
                foreach (string url in urls) writer.String(url);
                writer.U32((uint)session.Attributes.Count);
                foreach (KeyValuePair<uint, uint> attribute in session.Attributes)
                    writer.U32(attribute.Key).U32(attribute.Value);
                Log.Info($"{connection}: GetSession {sessionId} -> host PID {session.HostPid}, URLs [{string.Join(" ", urls)}]");
            }
            return Rmc.Success(Protocol, request.CallId, request.Method, writer.ToArray());
        }

        /// <summary>
        /// AcceptInvitation (17), DeclineInvitation (18) and CancelInvitation
        /// (19): the session id, the invitation's sequence id, an optional target
        /// PID and an optional message. Accepting or declining tells the
        /// inviter; cancelling tells every player holding the invitation, or
        /// only the named one.
        /// </summary>
        private byte[] AnswerInvitation(PrudpConnection connection, RmcRequest request)
        {
            string[] verbs = { "AcceptInvitation", "DeclineInvitation", "CancelInvitation" };
            var reader = new QuazalReader(request.Parameters);
            uint sessionId = reader.U32();
            uint sequenceId = reader.U32();
            // The optional fields are only read when enough bytes remain. A body of just the two
            // ids gives target 0 and an empty message.
            uint target = reader.Remaining >= 4 ? reader.U32() : 0;
            string message = reader.Remaining >= 2 ? reader.String() : "";
            var targets = new List<uint>();
            lock (_lock)
            {
                // Accept and decline answer an invitation the caller holds. Target 0 or 1 means
                // "whoever invited me", which is looked up in the caller's pending invitations.
                if (request.Method != 19)
                {
                    Dictionary<uint, uint> pending;
                    if (_invites.TryGetValue(connection.Pid, out pending) &&
                        pending.TryGetValue(sequenceId, out var host))
                    {
                        // The pending entry is consumed whether or not a target was given.
                        // Answering the same invitation twice therefore finds nothing the second
                        // time.
                        if (target == 0 || target == 1) target = host;
                        pending.Remove(sequenceId);
                    }
                    // If no pending entry exists and no usable target was given, nobody is told,
                    // but the call still succeeds. The caller never notifies itself.
                    if (target != 0 && target != 1 && target != connection.Pid)
                        targets.Add(target);
                }
                else
                {
                    // CancelInvitation (19): everyone holding the invitation.
                    foreach (var pair in _invites)
                        if (pair.Value.TryGetValue(sequenceId, out var host) && host == connection.Pid)
                            if (target <= 1 || target == pair.Key) targets.Add(pair.Key);
                    // The removal runs after the scan because entries can't be removed from
                    // _invites' inner dictionaries while the outer loop is enumerating them.
                    foreach (uint pid in targets) _invites[pid].Remove(sequenceId);
                }
            }
            // The method number picks the notification type: 17 maps to InvitationAccepted, 18 to
            // InvitationDeclined and 19 to InvitationCancelled. The same number minus 17 indexes
            // verbs below.
            uint result = request.Method == 17 ? InvitationAccepted :
                request.Method == 18 ? InvitationDeclined : InvitationCancelled;
            // u32 sender PID, u32 notification type, u32 reserved, u32 sequence id, string message, u32 session id.
            byte[] payload = new QuazalWriter().U32(connection.Pid).U32(result).U32(0).U32(sequenceId).String(message).U32(sessionId).ToArray();
            foreach (uint pid in targets)
            {
                bool told = Notify != null && Notify(pid, payload);
                // A failed notify only adds "(not connected)" to the log. The answer itself is
                // kept as processed.
                Log.Info($"{connection}: {verbs[request.Method - 17]} session {sequenceId}: {result} to PID {pid}{(told ? "" : " (not connected)")}");
            }
            Log.Info($"{connection}: {verbs[request.Method - 17]} session {sessionId}/{sequenceId} ({request.Parameters.Length} parameter bytes, {targets.Count} player(s) told)");
            return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
        }

        /// <summary>
        /// SendInvitation (method 12): u32 type id, u32 session id, the player
        /// ids the invitation goes to, and the message text. Only the host may
        /// invite, to at most 64 players.
        /// </summary>
        private byte[] SendInvitation(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            uint typeId = reader.U32();
            // The second value is used both as the session id for Find and as the invitation's
            // sequence id. Answers and cancellations later quote that same value.
            uint sequenceId = reader.U32();
            List<uint> targets = ReadPids(reader);
            string message = reader.String();
            if (reader.Remaining != 0 || targets.Count > 64) return null;
            Session session = Find(connection, typeId, sequenceId);
            if (session == null || session.HostPid != connection.Pid || Notify == null)
                return null;
            bool missed = false;
            foreach (uint target in targets)
            {
                // The host is skipped if it lists itself, so no invitation to itself is stored.
                if (target == connection.Pid) continue;
                // u32 host PID, u32 notification type (7005), u32 reserved, u32 session id,
                // string message, u32 type id.
                byte[] payload = new QuazalWriter()
                    .U32(connection.Pid).U32(7005).U32(0).U32(sequenceId).String(message).U32(typeId)
                    .ToArray();
                // The invitation is recorded before the push. A reply that arrives while Notify is
                // still running will then find it.
                lock (_lock)
                {
                    Dictionary<uint, uint> pending;
                    if (!_invites.TryGetValue(target, out pending))
                        _invites[target] = pending = new Dictionary<uint, uint>();
                    pending[sequenceId] = connection.Pid;
                }
                // When the push fails, only this target's record is withdrawn. Invitations already
                // delivered stay pending, but the request as a whole returns null.
                if (!Notify(target, payload))
                {
                    // The others are still invited; the call fails once they all were.
                    Log.Warning($"{connection}: invitation target PID {target} is not connected");
                    lock (_lock) _invites[target].Remove(sequenceId);
                    missed = true;
                    continue;
                }
                Log.Info($"{connection}: SendInvitation session {sequenceId} -> PID {target}");
            }
            return missed ? null : Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
        }

        // Looks a session up. A session whose host left and that nobody took
        // over within HostLeftTimeout is dropped.
        private Session Find(PrudpConnection connection, uint typeId, uint sessionId)
        {
            lock (_lock)
            {
                Session session;
                // Lookups go by session id, and the type id must also match.
                if (_sessions.TryGetValue(sessionId, out session) && session.TypeId == typeId)
                {
                    // Expired and nobody took it over: gone.
                    if (session.HostLeftAt.HasValue && Now() - session.HostLeftAt.Value >= HostLeftTimeout)
                    {
                        _sessions.Remove(sessionId);
                        Log.Info($"{connection}: session {sessionId} removed: nobody took it over after its host left");
                    }
                    else return session;
                }
            }
            Log.Warning($"{connection}: unknown session {typeId}/{sessionId}");
            return null;
        }

        /// <summary>
        /// This is how long a hostless session survives before the next lookup drops it. Example:
        /// the host leaves at 10:00, a participant calls Find at 10:02 or later, and the session is
        /// removed instead of returned.
        /// </summary>
        public static readonly TimeSpan HostLeftTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Reads a u32 count followed by that many u32 PIDs. Duplicates are kept, and callers that
        /// store them use sets.
        /// </summary>
        private static List<uint> ReadPids(QuazalReader reader)
        {
            uint count = reader.U32();
            var pids = new List<uint>();
            // Nothing caps the count here. The loop depends on the reader when the body is shorter
            // than the count says.
            for (uint i = 0; i < count; i++) pids.Add(reader.U32());
            return pids;
        }

        /// <summary>
        /// UpdateSession (method 2): type id, session id and a list of attribute
        /// index/value pairs that overwrite the session's.
        /// </summary>
        private byte[] UpdateSession(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            uint typeId = reader.U32();
            uint sessionId = reader.U32();
            uint count = reader.U32();
            var attributes = new Dictionary<uint, uint>();
            // When an index appears twice, the later value wins, both here and when the values are
            // copied onto the session.
            for (uint i = 0; i < count; i++)
            {
                uint index = reader.U32();
                attributes[index] = reader.U32();
            }
            if (reader.Remaining != 0)
            {
                Log.Warning($"{connection}: UpdateSession has {reader.Remaining} unexpected trailing bytes");
                return null;
            }
            Session session = Find(connection, typeId, sessionId);
            // An unknown or expired session still gets an empty success reply, not an error.
            if (session == null) return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
            lock (_lock)
                foreach (KeyValuePair<uint, uint> attribute in attributes)
                    session.Attributes[attribute.Key] = attribute.Value;
            Log.Info($"{connection}: UpdateSession {sessionId} ({count} attributes)");
            return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
        }

        /// <summary>
        /// LeaveSession (method 5) and DeleteSession (methods 3 and 23): type id
        /// and session id.
        /// </summary>
        private byte[] EndSession(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            uint typeId = reader.U32();
            uint sessionId = reader.U32();
            if (reader.Remaining != 0)
            {
                Log.Warning($"{connection}: {(request.Method == 5 ? "LeaveSession" : "DeleteSession")} has {reader.Remaining} unexpected trailing bytes");
                return null;
            }
            Session session = Find(connection, typeId, sessionId);
            // As in UpdateSession, ending a session that is already gone still succeeds.
            if (session == null) return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
            string what;
            lock (_lock)
            {
                // In the condition below, && binds tighter than ||. The session is removed for
                // DeleteSession (3); for method 23 by the host when nobody else is in; or when the
                // host is already gone and no participant remains. HasOtherParticipants(0) asks
                // whether anyone at all is left.
                bool hostLeaving = session.HostPid == connection.Pid;
                session.PublicParticipants.Remove(connection.Pid);
                session.PrivateParticipants.Remove(connection.Pid);
                // Only method 23 triggers the takeover wait. A host calling LeaveSession (5) is
                // only taken out of the participant sets, and HostPid stays.
                if (request.Method == 23 && hostLeaving && session.HasOtherParticipants(connection.Pid))
                {
                    // The host dropped out while other players are still in.
                    // Closing the session here would cut them off too, so it
                    // waits for a player to take it over.
                    session.HostPid = 0;
                    session.HostLeftAt = Now();
                    what = "host left; waiting for a participant to take over";
                }
                else if (request.Method == 3 || request.Method == 23 && hostLeaving ||
                    session.HostLeftAt.HasValue && !session.HasOtherParticipants(0))
                {
                    // DeleteSession ends it for everyone, and so does the last
                    // player of a session whose host is gone.
                    _sessions.Remove(sessionId);
                    what = "removed";
                }
                else what = "left";
            }
            Log.Info($"{connection}: {(request.Method == 5 ? "LeaveSession " : "DeleteSession (method " + request.Method + ") ")}{sessionId}: {what}");
            return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
        }

        /// <summary>MigrateSession (method 4): request u32 type id + u32 session id, the reply echoes both.</summary>
        private byte[] MigrateSession(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            uint typeId = reader.U32();
            uint sessionId = reader.U32();
            if (reader.Remaining != 0)
            {
                Log.Warning($"{connection}: MigrateSession has {reader.Remaining} unexpected trailing bytes");
                return null;
            }
            // The lookup happens outside the lock. The lock below is taken again before the
            // session is checked and changed.
            Session session = Find(connection, typeId, sessionId);
            lock (_lock)
            {
                // Only a participant takes over, and only once the host has left.
                if (session == null || (!session.HostLeftAt.HasValue && session.HostPid != connection.Pid ||
                    !session.PublicParticipants.Contains(connection.Pid) &&
                    !session.PrivateParticipants.Contains(connection.Pid) &&
                    session.HostPid != connection.Pid))
                {
                    Log.Warning($"{connection}: MigrateSession {typeId}/{sessionId} refused");
                    return Rmc.Error(Protocol, request.CallId, Rmc.CoreInvalidArgument);
                }
                // The caller becomes host and the takeover clock stops, so Find no longer expires
                // the session. A host migrating its own live session changes nothing.
                session.HostPid = connection.Pid;
                session.HostLeftAt = null;
            }
            Log.Info($"{connection}: MigrateSession {sessionId}: PID {connection.Pid} is the host now");
            return Rmc.Success(Protocol, request.CallId, request.Method,
                new QuazalWriter().U32(typeId).U32(sessionId).ToArray());
        }

        /// <summary>
        /// AddParticipants (method 8) / RemoveParticipants (method 9): type id,
        /// session id, the public PIDs and optionally the private PIDs.
        /// Participants are kept as sets so a retried packet stays harmless.
        /// </summary>
        private byte[] ChangeParticipants(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            uint typeId = reader.U32();
            uint sessionId = reader.U32();
            List<uint> publics = ReadPids(reader);
            // The private list is optional. A body that ends after the public list is treated as
            // having no private PIDs.
            List<uint> privates = reader.Remaining > 0 ? ReadPids(reader) : new List<uint>();
            if (reader.Remaining != 0)
            {
                Log.Warning($"{connection}: participant change has {reader.Remaining} unexpected trailing bytes");
                return null;
            }
            bool add = request.Method == 8;
            Session session = Find(connection, typeId, sessionId);
            // Adding to an unknown session fails with null, but removing from it succeeds. Both
            // return before anything else happens.
            if (session == null) return add ? null : Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
            lock (_lock)
            {
                foreach (uint pid in publics)
                {
                    if (add) session.PublicParticipants.Add(pid);
                    else session.PublicParticipants.Remove(pid);
                }
                foreach (uint pid in privates)
                {
                    if (add) session.PrivateParticipants.Add(pid);
                    else session.PrivateParticipants.Remove(pid);
                }
            }
            Log.Info($"{connection}: {(add ? "AddParticipants" : "RemoveParticipants")} session {sessionId} public [{string.Join(",", publics)}] private [{string.Join(",", privates)}]");
            return Rmc.Success(Protocol, request.CallId, request.Method, new byte[0]);
        }

        /// <summary>
        /// CreateSession (method 1): u32 type id, then a u32 count of attribute index/value pairs.
        /// The caller becomes the host, and the reply is the type id and the new session id.
        /// </summary>
        private byte[] CreateSession(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            var session = new Session
            {
                TypeId = reader.U32(),
                HostPid = connection.Pid
            };
            uint count = reader.U32();
            var attributes = new System.Text.StringBuilder();
            for (uint i = 0; i < count; i++)
            {
                uint index = reader.U32();
                uint value = reader.U32();
                session.Attributes[index] = value;
                attributes.Append(attributes.Length > 0 ? " " : "").Append(index).Append('=').Append(value);
            }
            // Every request must be exactly consumed: a body with bytes left over
            // is not the layout we think it is.
            if (reader.Remaining != 0)
            {
                Log.Warning($"{connection}: CreateSession has {reader.Remaining} unexpected trailing bytes");
                return null;
            }
            lock (_lock)
            {
                // Ids come from one counter shared by every type id and start at 1.
                // CurrentSession's use of 0 as "none" relies on that. A request rejected above
                // never uses an id.
                session.SessionId = _nextSessionId++;
                _sessions[session.SessionId] = session;
            }
            Log.Info($"{connection}: CreateSession type {session.TypeId} -> session {session.SessionId} (host PID {session.HostPid}, {count} attributes: {attributes})");
            // Reply: type id + session id.
            byte[] output = new QuazalWriter().U32(session.TypeId).U32(session.SessionId).ToArray();
            return Rmc.Success(Protocol, request.CallId, request.Method, output);
        }

        /// <summary>
        /// The clock for HostLeftAt and the takeover timeout. It can be replaced to move time on
        /// without waiting.
        /// </summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// All fields are read and written under the service's lock. The handlers change them in
        /// place on the instance returned by Find.
        /// </summary>
        public sealed class Session
        {
            public uint TypeId;
            public uint SessionId;
            /// <summary>
            /// This is 0 while the session waits for a takeover, and HostLeftAt is set during that
            /// time.
            /// </summary>
            public uint HostPid;
            public readonly Dictionary<uint, uint> Attributes = new Dictionary<uint, uint>();
            public readonly HashSet<uint> PublicParticipants = new HashSet<uint>();
            public readonly HashSet<uint> PrivateParticipants = new HashSet<uint>();
            /// <summary>
            /// Set when the host leaves with others still in, and cleared by MigrateSession. While
            /// set, CurrentSession ignores the session, and Find drops it after HostLeftTimeout.
            /// </summary>
            public DateTime? HostLeftAt;

            /// <summary>
            /// Returns true when either set holds any PID other than the given one. Example: for
            /// participants {4}, a call with 4 gives false and a call with 0 gives true.
            /// </summary>
            public bool HasOtherParticipants(uint pid)
            {
                foreach (uint participant in PublicParticipants) if (participant != pid) return true;
                foreach (uint participant in PrivateParticipants) if (participant != pid) return true;
                return false;
            }
        }

        /// <summary>
        /// Guards _sessions, _urls, _invites, _nextSessionId and the contents of every Session.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<uint, Session> _sessions = new Dictionary<uint, Session>();
        /// <summary>
        /// Only ever incremented, under _lock.
        /// </summary>
        private uint _nextSessionId = 1;
        // Pending invitations per invited PID: sequence id -> inviting PID.
        private readonly Dictionary<uint, Dictionary<uint, uint>> _invites =
            new Dictionary<uint, Dictionary<uint, uint>>();
        // Notification types of invitation answers.
        public const uint InvitationAccepted = 7007;
        /// <summary>
        /// These are the values AnswerInvitation writes as the notification type. SendInvitation
        /// writes 7005 for a new invitation.
        /// </summary>
        public const uint InvitationDeclined = 7008;
        public const uint InvitationCancelled = 7009;
    }
}
