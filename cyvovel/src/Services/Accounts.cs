/*
 * Keeps the host's player accounts in two in-memory maps, one by name and ignoring case, one by
 * PID, both guarded by one lock, and can mirror them in a tab-separated text file. The constructor
 * first creates the tracking account and then loads the file. Get creates an account on first
 * login and appends one line to the file, while Register rebinds a name to a PlayerID and rewrites
 * the whole file through SaveFile. Add hands out PIDs from a counter that starts at 4096 and skips
 * values failing HasPlatformId. IsPlayerId marks the separate range that Register accepts, and
 * loaded PIDs outside that range push the counter forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace cyvovel.Services
{
    /// <summary>
    /// One player's name, password and PID; the same instance sits in both maps of Accounts, so a
    /// lookup by name and a lookup by PID see one object.
    /// </summary>
    public sealed class Account
    {
        public string Name;
        public string Password;
        public uint Pid;
    }

    public sealed class Accounts
    {
        /// <summary>The password of every player account.</summary>
        public const string DefaultPassword = "UbiDummyPwd";

        /// <summary>The reserved user name of the statistics tracking account.</summary>
        public const string TrackingName = "Tracking";

        /// <summary>The first PlayerID a game accepts (0x01010101).</summary>
        public const uint MinPlayerId = 0x01010101;

        /// <summary>The largest accepted PlayerID.</summary>
        public const uint MaxPlayerId = 0x7FFFFFFF;

        private readonly string _playersFile;
        private readonly object _lock = new object();
        /// <summary>
        /// Lookup ignores case, so "Bob" and "bob" are one account; the spelling stored is the one
        /// added first.
        /// </summary>
        private readonly Dictionary<string, Account> _byName = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the same Account instances as _byName, keyed by PID; every addition or removal has
        /// to touch both maps to keep them in step.
        /// </summary>
        private readonly Dictionary<uint, Account> _byPid = new Dictionary<uint, Account>();
        /// <summary>
        /// The next PID Add will try. 4096 always goes to the tracking account, which is why loaded
        /// lines with a PID of 4096 or less are rejected.
        /// </summary>
        private uint _nextPid = 4096;

        /// <param name="playersFile">the on-disk player list; null to keep the accounts in memory only.</param>
        public Accounts(string playersFile = null)
        {
            // Runs while both maps are still empty, so Add skips its HasPlatformId loop and the
            // tracking account gets PID 4096 (0x00001000), a value that check would otherwise
            // refuse.
            Add(TrackingName, "JaDe!");

            _playersFile = playersFile;
            if (_playersFile == null)
                return;
            if (!File.Exists(_playersFile))
            {
                // GetFullPath comes first so that a bare file name still yields a directory to
                // create; the file itself is written only on the first new player or registration.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_playersFile)));
                Log.Info("players file: " + _playersFile + " (new)");
                return;
            }
            foreach (string line in File.ReadAllLines(_playersFile, Encoding.UTF8))
            {
                // Splits at the first tab only: the PID comes before it and the whole rest of the
                // line is the name.
                string[] pair = line.Split(new[] { '\t' }, 2);
                uint pid;
                // Skips malformed lines, PIDs up to 4096, empty names, and any PID or name (in any
                // case) already loaded, so the first occurrence in the file wins.
                if (pair.Length != 2 || !uint.TryParse(pair[0], out pid) || pid <= 4096
                    || pair[1].Length == 0 || _byPid.ContainsKey(pid) || _byName.ContainsKey(pair[1]))
                {
                    Log.Warning("players file: line ignored: " + line);
                    continue;
                }
                // Loaded accounts always get the default password, since the file stores only PID
                // and name.
                Account account = new Account { Name = pair[1], Password = DefaultPassword, Pid = pid };
                _byName[account.Name] = account;
                _byPid[pid] = account;

                // Generated PIDs continue after the highest one that is no PlayerID.
                if (!IsPlayerId(pid))
                    _nextPid = Math.Max(_nextPid, pid + 1);
            }
            // Subtracts one for the tracking account, which is always in _byPid.
            Log.Info("players file: " + (_byPid.Count - 1) + " known players");
        }

        /// <summary>True if the PID has a set byte and no zero byte below its highest set byte.</summary>
        public static bool HasPlatformId(uint pid)
        {
            // Scans the bytes from the highest down. Zero bytes before the first set byte are
            // allowed, and a zero byte after it fails. For example 0x00010203 passes, 0x01000001
            // fails at its second byte, and 0 fails because no byte is ever set.
            bool seen = false;
            for (int byteIndex = 24; byteIndex >= 0; byteIndex -= 8)
            {
                if (((pid >> byteIndex) & 0xFF) != 0)
                    seen = true;
                else if (seen)
                    return false;
            }
            return seen;
        }

        /// <summary>A player ID that the statistics service accepts: within the range and
        /// none of its four bytes zero.</summary>
        public static bool IsPlayerId(uint id)
        {
            // Example: 0x01010101 passes; 0x01000101 is in range but fails at its third byte from
            // the bottom; 0x80000001 is above MaxPlayerId.
            if (id < MinPlayerId || id > MaxPlayerId)
                return false;
            for (int byteIndex = 0; byteIndex < 32; byteIndex += 8)
                if (((id >> byteIndex) & 0xFF) == 0)
                    return false;
            return true;
        }

        /// <summary>Adds a new player and hands the PID generated (next free) back.</summary>
        public Account Add(string name, string password)
        {
            // Get calls this while it already holds _lock; the Monitor behind lock lets the same
            // thread enter again.
            lock (_lock)
            {
                // Generated PIDs skip numbers with a zero byte below their highest set byte.
                if (_byPid.Count > 0)
                    while (!HasPlatformId(_nextPid))
                        _nextPid++;
                // Example: after the tracking account at 4096, _nextPid is 4097 (0x00001001),
                // which passes HasPlatformId, so the first new player gets 4097.
                Account account = new Account { Name = name, Password = password, Pid = _nextPid };
                _nextPid += 1;
                _byName[name] = account;
                _byPid[account.Pid] = account;
                return account;
            }
        }

        /// <summary>The known players, ordered by PID; the tracking account is no player and
        /// never listed.</summary>
        public List<Account> Players()
        {
            lock (_lock)
            {
                // The result is a new list built under the lock, so callers can use it without
                // holding _lock; it is sorted because dictionary order is not defined.
                List<Account> players = new List<Account>();
                foreach (Account account in _byPid.Values)
                    if (!string.Equals(account.Name, TrackingName, StringComparison.OrdinalIgnoreCase))
                        players.Add(account);
                players.Sort(delegate (Account a, Account b) { return a.Pid.CompareTo(b.Pid); });
                return players;
            }
        }

        /// <summary>Returns the account of a player, creating it (and appending it to the
        /// player list) on first login; <paramref name="created"/> tells whether it is new.</summary>
        public Account Get(string name, out bool created)
        {
            lock (_lock)
            {
                created = false;
                Account account;
                // The lookup ignores case, so a returning player keeps the stored spelling of the
                // name.
                if (_byName.TryGetValue(name, out account))
                    return account;

                created = true;
                account = Add(name, DefaultPassword);
                if (_playersFile != null)
                {
                    try
                    {
                        // Appends only the new line rather than rewriting the list; a failed write
                        // is logged, and the account still exists in memory.
                        File.AppendAllText(_playersFile, account.Pid + "\t" + account.Name + "\r\n",
                            new UTF8Encoding(false));
                    }
                    catch (IOException e)
                    {
                        Log.Warning("players file: " + e.Message);
                    }
                }
                return account;
            }
        }

        public Account Get(uint pid)
        {
            lock (_lock)
            {
                Account account;
                // Returns null for an unknown PID instead of throwing.
                return _byPid.TryGetValue(pid, out account) ? account : null;
            }
        }

        /// <summary>
        /// The outcome of Register; SyncService turns each value into an HTTP answer.
        /// </summary>
        public enum RegisterResult
        {
            Registered,
            InvalidId,
            InvalidName,
            NameInUse,
            PlayerConnected
        }

        /// <summary>
        /// Associates a name with a PlayerID for the whole host (body of <c>POST /bgfc3/register</c>:
        /// <c><i>PID</i>+TAB+name</c>). A name registered under another ID gets the new one; an
        /// account that used the PlayerID under another name loses that name. If the name's old
        /// ID was no valid PlayerID and the new one was free, <c>migrate</c> moves its data to the
        /// new PlayerID. <paramref name="connected"/> says whether a game is logged in under a
        /// given ID.
        /// </summary>
        public RegisterResult Register(string name, uint playerId, Func<uint, bool> connected, Action<uint, uint> migrate)
        {
            // These checks run before the lock is taken. They refuse IDs that are out of range or
            // have a zero byte, and empty, reserved or tab/line-break names, which would break the
            // file's one-line-per-player format.
            if (!IsPlayerId(playerId))
                return RegisterResult.InvalidId;
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, TrackingName, StringComparison.OrdinalIgnoreCase)
                || name.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0)
                return RegisterResult.InvalidName;

            lock (_lock)
            {
                Account byName;
                _byName.TryGetValue(name, out byName);
                Account byPid;
                _byPid.TryGetValue(playerId, out byPid);

                // The own account may be re-registered, but not taken over while a game is logged on with it.
                if (byName != null && byName.Pid == playerId)
                    return RegisterResult.Registered;
                // A name whose game is still connected under another ID is not moved. If that ID
                // is a real PlayerID the answer is NameInUse; otherwise it is a generated PID and
                // the answer is PlayerConnected.
                if (byName != null && connected(byName.Pid))
                    return IsPlayerId(byName.Pid) ? RegisterResult.NameInUse : RegisterResult.PlayerConnected;
                // The PlayerID's current holder, under another name, is also protected while a
                // game is connected with it.
                if (byPid != null && connected(playerId))
                    return RegisterResult.PlayerConnected;

                // An old ID that is no PlayerID hands its data to the new PlayerID if that is free.
                if (byName != null)
                {
                    // Data moves only from a generated PID and only onto a free PlayerID, so
                    // nothing already stored under playerId is overwritten; migrate runs while
                    // _lock is held.
                    if (!IsPlayerId(byName.Pid) && byPid == null)
                    {
                        if (migrate != null)
                            migrate(byName.Pid, playerId);
                        Log.Info("players: " + name + ": PID " + byName.Pid + " -> PlayerID " + playerId + " (data moved)");
                    }
                    else
                    {
                        Log.Info("players: " + name + ": PlayerID " + byName.Pid + " replaced by " + playerId);
                    }
                    // Removes the old account from both maps; it is replaced below by a fresh
                    // Account with the default password.
                    _byPid.Remove(byName.Pid);
                    _byName.Remove(name);
                }
                if (byPid != null)
                {
                    Log.Info("players: PlayerID " + playerId + " renamed from " + byPid.Name + " to " + name);
                    // Only the old holder's name entry is removed here; its PID entry is
                    // overwritten under the same key below.
                    _byName.Remove(byPid.Name);
                }

                Account account = new Account { Name = name, Password = DefaultPassword, Pid = playerId };
                _byName[name] = account;
                _byPid[playerId] = account;
                // Rewrites the whole file, because entries may have been removed, and appending
                // cannot express a removal.
                SaveFile();
                return RegisterResult.Registered;
            }
        }

        /// <summary>Replaces the on-disk player list by the current accounts (except the
        /// tracking account), in UTF-8 without a byte order mark.</summary>
        private void SaveFile()
        {
            if (_playersFile == null)
                return;
            StringBuilder file = new StringBuilder();
            // Callers hold _lock, so the maps cannot change during this loop.
            foreach (Account account in _byPid.Values)
                if (!string.Equals(account.Name, TrackingName, StringComparison.OrdinalIgnoreCase))
                    file.Append(account.Pid).Append('\t').Append(account.Name).Append("\r\n");
            try
            {
                string tempFile = _playersFile + ".tmp";
                // Writes a .tmp file first and then swaps it in, so a failed write leaves the old
                // list whole; File.Replace needs an existing target, hence File.Move for the first
                // save.
                File.WriteAllText(tempFile, file.ToString(), new UTF8Encoding(false));
                if (File.Exists(_playersFile))
                    File.Replace(tempFile, _playersFile, null);
                else
                    File.Move(tempFile, _playersFile);
            }
            catch (IOException e)
            {
                Log.Warning("players file: " + e.Message);
            }
        }
    }
}
