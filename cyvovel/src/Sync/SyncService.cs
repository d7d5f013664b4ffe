/*
 * Serves the HTTP side of the host: registering a nickname against a PlayerID, and reading or
 * replacing a PlayerID's statistics and user storage bundle. Handle checks the path, holds one
 * lock for the whole request and dispatches to Accounts, OnlineDataService or UserStorageService.
 * Known bad-input exceptions become 400 answers and IO failures become 500 answers. PutUser syncs
 * user storage by comparing SHA-256 hashes of the host's bundle, the uploaded one and the one last
 * synced, which it keeps in a seed file per PlayerID.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using cyvovel.Services;

namespace cyvovel.Sync
{
    /// <summary>
    /// One statistic as serialized by the data contract, written in the order name, type, value.
    /// </summary>
    [DataContract]
    public sealed class StatField
    {
        [DataMember(Name = "name", Order = 0)]
        public string Name { get; set; }

        [DataMember(Name = "type", Order = 1)]
        public byte Type { get; set; }

        [DataMember(Name = "value", Order = 2)]
        public string Value { get; set; }

        /// <summary>
        /// Example: name wins, type 2 and value 7 give "wins:2=7"; a null Name or Value contributes
        /// an empty string.
        /// </summary>
        public string Canonical()
        {
            return Name + ":" + Type + "=" + Value;
        }

        /// <summary>
        /// A field-by-field copy; the strings are immutable, so the copy is independent of the
        /// original.
        /// </summary>
        public StatField Clone()
        {
            return new StatField { Name = Name, Type = Type, Value = Value };
        }
    }

    public sealed class HttpAnswer
    {
        public string Status;
        public string ContentType;
        public byte[] Body;

        /// <summary>
        /// A plain-text answer whose body is the text encoded as UTF-8 with no byte order mark.
        /// </summary>
        public static HttpAnswer Text(string status, string text)
        {
            return new HttpAnswer
            {
                Status = status,
                ContentType = "text/plain; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(text)
            };
        }
    }

    /// <summary>The HTTP face of the host's player database: account, tracked statistics
    /// and user storage of a player, shared by all players of the host.</summary>
    public sealed class SyncService
    {
        public const int MaxBody = 4 * 1024 * 1024;

        private readonly Accounts _accounts;
        private readonly OnlineDataService _onlineData;
        private readonly UserStorageService _userStorage;
        private readonly Func<uint, bool> _connected;
        private readonly string _directory;
        private readonly object _lock = new object();

        /// <param name="accounts">the name/PID mapping of the host.</param>
        /// <param name="onlineData">the tracked player statistics of the host.</param>
        /// <param name="userStorage">the user storage contents of the host.</param>
        /// <param name="connected">true while a game is logged in under that PID.</param>
        /// <param name="directory">where the per-player hashes of the last syncs go.</param>
        public SyncService(Accounts accounts, OnlineDataService onlineData,
            UserStorageService userStorage, Func<uint, bool> connected, string directory)
        {
            _accounts = accounts;
            _onlineData = onlineData;
            _userStorage = userStorage;
            _connected = connected;
            _directory = directory;
        }

        public static bool IsSyncPath(string path)
        {
            // Register needs an exact match and everything else a prefix match; the ordinal
            // comparison keeps culture out of it.
            return path == "/bgfc3/register" || path.StartsWith("/bgfc3/sync/", StringComparison.Ordinal);
        }

        /// <param name="method">the HTTP method.</param>
        /// <param name="path">the request path.</param>
        /// <param name="body">the request body, already de-chunked.</param>
        /// <param name="peer">the address of the client, for the log.</param>
        public HttpAnswer Handle(string method, string path, byte[] body, string peer)
        {
            try
            {
                // Register is routed only for POST; any other method on that path falls through
                // and fails the split check below with 400.
                if (path == "/bgfc3/register" && method == "POST")
                    lock (_lock) return Register(body, peer);

                // Example: "/bgfc3/sync/16843009/stats" splits into "", bgfc3, sync, 16843009 and
                // stats. Five parts are required, and the fourth must parse as a valid PlayerID;
                // NumberStyles.None rejects signs, spaces and other number forms.
                string[] parts = path.Split('/');
                uint pid;
                if (parts.Length != 5 || !uint.TryParse(parts[3], NumberStyles.None,
                        CultureInfo.InvariantCulture, out pid) || !Accounts.IsPlayerId(pid))
                    return HttpAnswer.Text("400 Bad Request", "not a PlayerID");

                // One lock covers all stats and user requests, so a PUT cannot interleave with
                // another read or write going through this service.
                lock (_lock)
                {
                    if (parts[4] == "stats" && method == "GET")
                        return Json(_onlineData.GetPlayerStats(pid));
                    if (parts[4] == "stats" && method == "PUT")
                        return Json(_onlineData.MergePlayerStats(pid, PlayerStats.Parse(body)));
                    if (parts[4] == "user" && method == "GET")
                        return new HttpAnswer { Status = "200 OK",
                            ContentType = "application/octet-stream",
                            Body = _userStorage.ExportBundle(pid) };
                    if (parts[4] == "user" && method == "PUT")
                        return PutUser(pid, body, peer);
                }
                // Reached with a valid PlayerID but an unknown last segment or method.
                return HttpAnswer.Text("404 Not Found", "not found");
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidDataException
                || e is EndOfStreamException || e is SerializationException || e is FormatException)
            {
                // EndOfStreamException is an IOException, so it has to be matched in this clause,
                // before the IOException one, to count as bad input; other exception types are not
                // caught here.
                Log.Warning(peer + ": sync " + method + " " + path + " refused: " + e.Message);
                return HttpAnswer.Text("400 Bad Request", e.Message);
            }
            catch (IOException e)
            {
                Log.Error(peer + ": sync " + method + " " + path + " failed: " + e.Message);
                return HttpAnswer.Text("500 Internal Server Error", e.Message);
            }
        }

        private HttpAnswer Register(byte[] body, string peer)
        {
            // The body is UTF-8 text "PID<tab>name"; only the first tab splits it, and the name is
            // trimmed before Register checks it.
            string[] pair = Encoding.UTF8.GetString(body).Split(new[] { '\t' }, 2);
            uint pid;
            if (pair.Length != 2 || !uint.TryParse(pair[0], NumberStyles.None,
                    CultureInfo.InvariantCulture, out pid))
                return HttpAnswer.Text("400 Bad Request", "expected <PlayerID><tab><nickname>");
            string name = pair[1].Trim();

            // The migrate callback moves both the stored statistics and the user storage from the
            // generated PID to the new PlayerID, while both Handle's lock and Accounts' lock are
            // held.
            Accounts.RegisterResult result = _accounts.Register(name, pid, _connected, (oldPid, newPid) =>
            {
                _onlineData.Rekey(oldPid, newPid);
                _userStorage.Rekey(oldPid, newPid);
            });
            Log.Info(peer + ": register " + name + " as PlayerID " + pid + ": " + result);

            switch (result)
            {
                case Accounts.RegisterResult.Registered:
                    return HttpAnswer.Text("200 OK", "OK");
                case Accounts.RegisterResult.NameInUse:
                    return HttpAnswer.Text("409 Conflict", "Another player with the name " + name
                        + " is playing on this host. Choose another nickname.");
                case Accounts.RegisterResult.PlayerConnected:
                    return HttpAnswer.Text("409 Conflict", "A game logged in as " + name
                        + " is still connected to this host. Close it and try again.");
                // InvalidId and InvalidName are sent back as their enum names.
                default:
                    return HttpAnswer.Text("400 Bad Request", result.ToString());
            }
        }

        private HttpAnswer PutUser(uint id, byte[] bundle, string peer)
        {
            // Refused while a game is logged in under that ID.
            if (_connected(id))
                return HttpAnswer.Text("409 Conflict",
                    "the player is logged in; the game is using the contents");

            byte[] current = _userStorage.ExportBundle(id);
            string currentHash = Hash(current);
            string newHash = Hash(bundle);
            string seen = ReadSeed(id);
            string result;

            // A three-way comparison of host H, upload U and last synced S. U equal to H changes
            // nothing. A non-empty H with U equal to S means only the host changed since the last
            // sync, so the host copy is kept. Otherwise the upload wins. Example: S=a, H=b, U=a
            // gives KEPT_HOST, and S=a, H=a, U=c gives ACCEPTED.
            if (currentHash == newHash)
                result = "UNCHANGED";
            else if (!IsEmptyBundle(current) && seen == newHash)
                result = "KEPT_HOST";
            else
                result = "ACCEPTED";

            if (result == "ACCEPTED")
            {
                // A non-empty host bundle is saved as a timestamped backup before it is replaced.
                if (!IsEmptyBundle(current))
                    Backup(id, current);
                _userStorage.ImportBundle(id, bundle);
            }
            // After UNCHANGED or ACCEPTED the seed becomes the upload's hash; KEPT_HOST leaves it
            // alone, so sending the same upload again is kept out again.
            if (result != "KEPT_HOST")
                WriteSeed(id, newHash);

            Log.Info(peer + ": user storage sync of PlayerID " + id + ": " + result);
            return HttpAnswer.Text("200 OK", result);
        }

        private static bool IsEmptyBundle(byte[] bundle)
        {
            // True only for exactly four bytes that are all zero.
            return bundle.Length == 4 && BitConverter.ToUInt32(bundle, 0) == 0;
        }

        public static string Hash(byte[] data)
        {
            // Produces 64 lowercase hex characters, the form the seed files hold.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private string SeedFile(uint id)
        {
            return Path.Combine(_directory, id.ToString(CultureInfo.InvariantCulture) + ".user-seed");
        }

        private string ReadSeed(uint id)
        {
            string file = SeedFile(id);
            if (!File.Exists(file))
                return null;
            // Trimmed so a trailing newline still compares equal; null when no sync has been
            // recorded, and null never equals a hash.
            return File.ReadAllText(file).Trim();
        }

        private void WriteSeed(uint id, string hash)
        {
            Directory.CreateDirectory(_directory);
            // Overwrites any earlier seed and creates the directory when needed.
            File.WriteAllText(SeedFile(id), hash);
        }

        private void Backup(uint id, byte[] bundle)
        {
            string dir = Path.Combine(_directory, "backups");
            Directory.CreateDirectory(dir);
            // Local time down to milliseconds keeps repeated backups of one PlayerID apart.
            string file = Path.Combine(dir, id.ToString(CultureInfo.InvariantCulture) + "-user-"
                + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".bin");
            File.WriteAllBytes(file, bundle);
        }

        private static HttpAnswer Json(PlayerStats stats)
        {
            // A null from the statistics service becomes a 404 answer.
            if (stats == null)
                return HttpAnswer.Text("404 Not Found", "no statistics sync on this host");
            return new HttpAnswer { Status = "200 OK",
                ContentType = "application/json; charset=utf-8",
                Body = stats.ToJson() };
        }
    }
}
