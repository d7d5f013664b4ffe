using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace cyvovel.Sync
{
    /// <summary>
    /// The statistics of one player: summation counters, newest-wins values and a bounded match history.
    /// </summary>
    /// <remarks>
    /// A mutable counter keeps one running amount per host:
    /// <code>
    /// counters["table"]["row"]["field"]["host"] = amount the host has added
    /// total = the sum of the hosts' amounts
    /// </code>
    /// A host only ever raises its own amount by what the commands add to that host's row, so merging two
    /// overlapping copies of the statistics adds nothing.
    /// </remarks>
    [DataContract]
    public sealed class PlayerStats
    {
        /// <summary>The supported schema version; other versions are rejected.</summary>
        public const int Schema = 1;

        /// <summary>The match history keeps the newest matches up to this many.</summary>
        public const int MaxMatches = 50;

        /// <summary>Always 1.</summary>
        [DataMember(Name = "schema", Order = 0)]
        public int SchemaVersion { get; set; } = Schema;

        /// <summary>The player these statistics are of.</summary>
        [DataMember(Name = "playerId", Order = 1)]
        public uint PlayerId { get; set; }

        /// <summary>
        /// The summation counters: table (decimal) → row → field → host → amount. The amounts are unsigned 64-bit
        /// numbers, so a negative total is impossible.
        /// </summary>
        [DataMember(Name = "counters", Order = 2)]
        public Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, ulong>>>> Counters { get; set; }
            = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, ulong>>>>();

        /// <summary>
        /// The newest-wins values: table (decimal) → row → { v, host, fields }. <see cref="ValueRow.Newer"/> decides
        /// between two copies.
        /// </summary>
        [DataMember(Name = "values", Order = 3)]
        public Dictionary<string, Dictionary<string, ValueRow>> Values { get; set; } = new Dictionary<string, Dictionary<string, ValueRow>>();

        /// <summary>The match records, the newest first, at most <see cref="MaxMatches"/> of them.</summary>
        [DataMember(Name = "matches", Order = 4)]
        public List<MatchEntry> Matches { get; set; } = new List<MatchEntry>();

        /// <summary>A new empty one.</summary>
        public PlayerStats() { }

        /// <summary>A new empty one for a player.</summary>
        public PlayerStats(uint playerId) => PlayerId = playerId;

        // --------------------------------------------------------------- counters

        /// <summary>The canonical key of a row given by its primary keys: the pairs sorted by the field name.</summary>
        public static string RowKey(IEnumerable<KeyValuePair<string, ulong>> keys) =>
            string.Join(";", keys.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value));

        /// <summary>
        /// Adds an amount to one of the hosts' shares of a summation counter.
        /// </summary>
        public void Add(uint table, string row, string field, string hostId, ulong amount)
        {
            // Every share must belong to a host, because Merge keeps the per-host maximum and that
            // counts nothing twice only while each host grows just its own share.
            CheckHost(hostId);
            Dictionary<string, ulong> shares = Shares(table, row, field, true);
            shares.TryGetValue(hostId, out ulong own);
            // On overflow this throws and the share keeps its old amount.
            shares[hostId] = checked(own + amount);
        }

        /// <summary>The total of a summation counter, the sum of the hosts' shares; 0 for a missing row or field.</summary>
        public ulong Total(uint table, string row, string field)
        {
            // create is false so that reading a total never adds empty entries, which would then
            // show up in Canonical and in the JSON.
            Dictionary<string, ulong> shares = Shares(table, row, field, false);
            ulong total = 0;
            if (shares != null)
                foreach (ulong share in shares.Values)
                    total = checked(total + share);
            return total;
        }

        // --------------------------------------------------------------- values

        /// <summary>
        /// Sets a newest-wins row to what this host has measured: its version is one past the current one and it
        /// names this host.
        /// </summary>
        public void Set(uint table, string row, string hostId, List<StatField> fields)
        {
            CheckHost(hostId);
            if (!Values.TryGetValue(Key(table), out Dictionary<string, ValueRow> tables))
                Values[Key(table)] = tables = new Dictionary<string, ValueRow>();

            // The version is one past the current row's whichever host wrote it, so this write
            // beats every copy it has seen: over B's v=4 it makes v=5, which wins Merge against
            // v=4.
            ulong version = tables.TryGetValue(row, out ValueRow current) ? current.Version + 1 : 1;
            // The fields are copied, so later changes to the caller's list do not reach the stored
            // row.
            tables[row] = new ValueRow { Version = version, Host = hostId,
                Fields = fields.Select(f => f.Clone()).ToList() };
        }

        /// <summary>The newest-wins row, or null.</summary>
        public ValueRow Get(uint table, string row) =>
            Values.TryGetValue(Key(table), out Dictionary<string, ValueRow> tables) && tables.TryGetValue(row, out ValueRow value) ? value : null;

        // --------------------------------------------------------------- matches

        /// <summary>Records a match; the oldest ones over the limit are dropped.</summary>
        public void AddMatch(MatchEntry match)
        {
            if (string.IsNullOrEmpty(match?.Id))
                throw new ArgumentException("match without ID");
            // Going through MergeMatches means a repeated ID keeps the copy with the greater
            // canonical string, and the list is re-sorted and cut to MaxMatches.
            Matches = MergeMatches(Matches, new List<MatchEntry> { match });
        }

        // --------------------------------------------------------------- merging

        /// <summary>
        /// The merge of two copies of a player's statistics. It selects per field and never sums counters across
        /// copies, so merging the same copy again is a no-op.
        /// </summary>
        public static PlayerStats Merge(PlayerStats a, PlayerStats b)
        {
            if (a == null || b == null)
                throw new ArgumentNullException(a == null ? "a" : "b");
            // A file without "schema" reads as 0 and is rejected here as well.
            if (a.SchemaVersion != Schema || b.SchemaVersion != Schema)
                throw new ArgumentException("statistics schema " + System.Math.Max(a.SchemaVersion, b.SchemaVersion) + " is not supported");
            if (a.PlayerId != b.PlayerId)
                throw new ArgumentException("statistics of players " + a.PlayerId + " and " + b.PlayerId);

            // The inputs are left untouched; the result shares no row or match objects with them.
            PlayerStats merged = new PlayerStats(a.PlayerId);

            // Per host maximum of every counter share.
            foreach (string table in Keys(a.Counters, b.Counters))
            {
                Dictionary<string, Dictionary<string, Dictionary<string, ulong>>> rows = new Dictionary<string, Dictionary<string, Dictionary<string, ulong>>>();
                foreach (string row in Keys(Find(a.Counters, table), Find(b.Counters, table)))
                {
                    Dictionary<string, Dictionary<string, ulong>> fields = new Dictionary<string, Dictionary<string, ulong>>();
                    foreach (string field in Keys(Find(Find(a.Counters, table), row), Find(Find(b.Counters, table), row)))
                    {
                        Dictionary<string, ulong> aShares = Find(Find(Find(a.Counters, table), row), field);
                        Dictionary<string, ulong> bShares = Find(Find(Find(b.Counters, table), row), field);
                        Dictionary<string, ulong> shares = new Dictionary<string, ulong>();
                        foreach (string host in Keys(aShares, bShares))
                        {
                            ulong x = 0, y = 0;
                            // A host missing from one copy counts as 0 there.
                            aShares?.TryGetValue(host, out x);
                            bShares?.TryGetValue(host, out y);
                            // The maximum, not the sum: a host with 7 in a and 10 in b gets 10,
                            // and merging that with a again still gives 10.
                            shares[host] = System.Math.Max(x, y);
                        }
                        fields[field] = shares;
                    }
                    rows[row] = fields;
                }
                merged.Counters[table] = rows;
            }

            // The newest version of every value, ties broken by the host and by the rows themselves.
            foreach (string table in Keys(a.Values, b.Values))
            {
                Dictionary<string, ValueRow> rows = new Dictionary<string, ValueRow>();
                foreach (string row in Keys(Find(a.Values, table), Find(b.Values, table)))
                {
                    ValueRow x = Find(Find(a.Values, table), row);
                    ValueRow y = Find(Find(b.Values, table), row);
                    // A row present in only one copy is taken as it is.
                    rows[row] = (x == null ? y : (y == null ? x : ValueRow.Newer(x, y))).Clone();
                }
                merged.Values[table] = rows;
            }

            merged.Matches = MergeMatches(a.Matches, b.Matches);
            return merged;
        }

        private static List<MatchEntry> MergeMatches(List<MatchEntry> a, List<MatchEntry> b)
        {
            Dictionary<string, MatchEntry> byId = new Dictionary<string, MatchEntry>(StringComparer.Ordinal);
            // A null list counts as empty; a null entry would throw on match.Id.
            foreach (MatchEntry match in (a ?? new List<MatchEntry>()).Concat(b ?? new List<MatchEntry>()))
            {
                // With equal IDs the ordinally greater canonical string wins, so the result does
                // not depend on the order of a and b.
                if (!byId.TryGetValue(match.Id, out MatchEntry kept)
                    || string.CompareOrdinal(match.Canonical(), kept.Canonical()) > 0)
                {
                    byId[match.Id] = match;
                }
            }
            // Newest Time first, ties broken by ID, then only the first MaxMatches are kept.
            return byId.Values.OrderByDescending(m => m.Time).ThenByDescending(m => m.Id, StringComparer.Ordinal)
                .Take(MaxMatches).Select(m => m.Clone()).ToList();
        }

        /// <summary>The canonical string of the value, counters first by keys, then the values, then the matches.</summary>
        public string Canonical()
        {
            StringBuilder b = new StringBuilder();
            // Dictionary keys are sorted ordinally so that equal statistics give the same string
            // whatever the insertion order; the matches stay in list order.
            b.Append(SchemaVersion).Append('|').Append(PlayerId);

            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, Dictionary<string, ulong>>>> table in Sorted(Counters))
                foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, ulong>>> row in Sorted(table.Value))
                    foreach (KeyValuePair<string, Dictionary<string, ulong>> field in Sorted(row.Value))
                        foreach (KeyValuePair<string, ulong> host in Sorted(field.Value))
                            b.Append("|c:").Append(table.Key).Append('/').Append(row.Key).Append('/').Append(field.Key).Append('/').Append(host.Key).Append('=').Append(host.Value);
            foreach (KeyValuePair<string, Dictionary<string, ValueRow>> table in Sorted(Values))
                foreach (KeyValuePair<string, ValueRow> row in Sorted(table.Value))
                    b.Append("|v:").Append(table.Key).Append('/').Append(row.Key).Append('=').Append(row.Value.Canonical());
            foreach (MatchEntry match in Matches)
                b.Append("|m:").Append(match.Canonical());
            return b.ToString();
        }

        // --------------------------------------------------------------- I/O

        /// <summary>Reads a statistics file.</summary>
        public static PlayerStats Read(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // The data contract serializer does not run constructors or initializers, so
                // members missing from the JSON come back null until Normalize sets them. The
                // schema is not checked here; Merge checks it.
                PlayerStats stats = (PlayerStats)Serializer().ReadObject(stream);
                stats.Normalize();
                return stats;
            }
        }

        /// <summary>Reads a statistics file from a byte array.</summary>
        public static PlayerStats Parse(byte[] json)
        {
            using (MemoryStream stream = new MemoryStream(json))
            {
                PlayerStats stats = (PlayerStats)Serializer().ReadObject(stream);
                stats.Normalize();
                return stats;
            }
        }

        /// <summary>The JSON of the statistics, formatted with two spaces.</summary>
        public byte[] ToJson()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The writer does not own the stream, indents with two spaces, and must be
                // disposed before ToArray so its buffered output is in the stream.
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, true, "  "))
                    Serializer().WriteObject(writer, this);
                return stream.ToArray();
            }
        }

        /// <summary>Writes the statistics to a file through a temporary one.</summary>
        public void Write(string path)
        {
            byte[] json = ToJson();
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than sharing a temporary file; Flush(true) puts the bytes
                // on disk before the file is swapped into place.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(json, 0, json.Length);
                    stream.Flush(true);
                }
                // File.Replace needs an existing target, and File.Move fails if there is one.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }

        /// <summary>
        /// The simple dictionary format writes dictionaries as JSON objects with the keys as
        /// property names instead of arrays of Key/Value pairs.
        /// </summary>
        private static DataContractJsonSerializer Serializer() => new DataContractJsonSerializer(typeof(PlayerStats),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        /// <summary>Makes sure the collections are never null (a foreign JSON might leave them out).</summary>
        private void Normalize()
        {
            if (Counters == null)
                Counters = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, ulong>>>>();
            if (Values == null)
                Values = new Dictionary<string, Dictionary<string, ValueRow>>();
            if (Matches == null)
                Matches = new List<MatchEntry>();
            foreach (Dictionary<string, ValueRow> table in Values.Values)
                foreach (ValueRow row in table.Values)
                    if (row.Fields == null)
                        row.Fields = new List<StatField>();
            foreach (MatchEntry match in Matches)
            {
                if (match.TimeSlice == null) match.TimeSlice = new List<StatField>();
                if (match.Match == null) match.Match = new List<StatField>();
            }
        }

        private Dictionary<string, ulong> Shares(uint table, string row, string field, bool create)
        {
            var rows = Find(Counters, Key(table));
            if (rows == null)
            {
                if (!create) return null;
                Counters[Key(table)] = rows = new Dictionary<string, Dictionary<string, Dictionary<string, ulong>>>();
            }
            // A null row is stored under the empty key, the same key Total reads for a null row.
            var fields = Find(rows, row ?? "");
            if (fields == null)
            {
                if (!create) return null;
                rows[row ?? ""] = fields = new Dictionary<string, Dictionary<string, ulong>>();
            }
            var shares = Find(fields, field);
            if (shares == null && create)
                fields[field] = shares = new Dictionary<string, ulong>();
            return shares;
        }

        private static void CheckHost(string hostId)
        {
            if (string.IsNullOrEmpty(hostId))
                throw new ArgumentException("no HostID");
        }

        /// <summary>
        /// The invariant culture keeps the decimal key the same on every machine, for example 1000
        /// as "1000".
        /// </summary>
        private static string Key(uint table) => table.ToString(CultureInfo.InvariantCulture);

        private static T Find<T>(Dictionary<string, T> map, string key) where T : class =>
            map != null && key != null && map.TryGetValue(key, out T value) ? value : null;

        private static IEnumerable<string> Keys<T, U>(Dictionary<string, T> a, Dictionary<string, U> b)
        {
            // Ordinal sorting gives Merge the same key order every time.
            SortedSet<string> keys = new SortedSet<string>(StringComparer.Ordinal);
            if (a != null) keys.UnionWith(a.Keys);
            if (b != null) keys.UnionWith(b.Keys);
            return keys;
        }

        private static IEnumerable<KeyValuePair<string, T>> Sorted<T>(Dictionary<string, T> map) =>
            map.OrderBy(e => e.Key, StringComparer.Ordinal);
    }

    /// <summary>One newest-wins row: its version, the host that made it and its fields.</summary>
    [DataContract]
    public sealed class ValueRow
    {
        /// <summary>The version number; one past the current one when this host makes the row.</summary>
        [DataMember(Name = "v", Order = 0)]
        public ulong Version { get; set; }

        /// <summary>The host that made the row.</summary>
        [DataMember(Name = "host", Order = 1)]
        public string Host { get; set; }

        /// <summary>The fields of the row.</summary>
        [DataMember(Name = "fields", Order = 2)]
        public List<StatField> Fields { get; set; } = new List<StatField>();

        /// <summary>
        /// Which of the two copies wins: the higher version, the greater host string and, as a last resort to
        /// keep the merge deterministic, the greater canonical form.
        /// </summary>
        public static ValueRow Newer(ValueRow a, ValueRow b)
        {
            // Higher version first; with equal versions the ordinally greater host wins; only when
            // the host is the same too does the canonical form decide, and identical rows return
            // a.
            if (a.Version != b.Version)
                return a.Version > b.Version ? a : b;
            int host = string.CompareOrdinal(a.Host, b.Host);
            if (host != 0)
                return host > 0 ? a : b;
            return string.CompareOrdinal(a.Canonical(), b.Canonical()) >= 0 ? a : b;
        }

        /// <summary>The canonical string of the row.</summary>
        public string Canonical() => Version + "@" + Host + "{" + string.Join(",", Fields.Select(f => f.Canonical())) + "}";

        /// <summary>A deep copy.</summary>
        public ValueRow Clone() => new ValueRow { Version = Version, Host = Host , Fields = Fields.Select(f => f.Clone()).ToList() };
    }

    /// <summary>One played match, as much of it as is known.</summary>
    [DataContract]
    public sealed class MatchEntry
    {
        /// <summary>The match ID.</summary>
        [DataMember(Name = "id", Order = 0)]
        public string Id { get; set; }

        /// <summary>The time the match was played.</summary>
        [DataMember(Name = "time", Order = 1)]
        public ulong Time { get; set; }

        /// <summary>The per round data.</summary>
        [DataMember(Name = "timeslice", Order = 2)]
        public List<StatField> TimeSlice { get; set; } = new List<StatField>();

        /// <summary>The match data.</summary>
        [DataMember(Name = "match", Order = 3)]
        public List<StatField> Match { get; set; } = new List<StatField>();

        /// <summary>The canonical string, both fields in their given order.</summary>
        public string Canonical() => Id + "@" + Time + "{" + string.Join(",", TimeSlice.Select(f => f.Canonical())) +
            "}{" + string.Join(",", Match.Select(f => f.Canonical())) + "}";

        /// <summary>A deep copy.</summary>
        public MatchEntry Clone() => new MatchEntry { Id = Id, Time = Time, TimeSlice = TimeSlice.Select(f => f.Clone()).ToList(), Match = Match.Select(f => f.Clone()).ToList() };
    }
}
