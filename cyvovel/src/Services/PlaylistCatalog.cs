/*
 * Builds an in-memory catalog of playlist XML documents that the game receives as data rows. Each
 * document is parsed with DTDs refused, checked against a fixed set of attributes and elements,
 * given default attributes, and re-serialized without formatting. Load validates every *.xml file
 * of a directory on its own, so a failure names its file, and then builds one catalog from all of
 * them so that duplicate ids and the combined size are checked across files. The id list and the
 * XML list are filled together, so index i of each describes the same playlist, and Rows turns
 * each pair into one row.
 */
using cyvovel.Quazal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace cyvovel.Services
{
    /// Wire-ready local playlist XML.
    public sealed class PlaylistCatalog
    {
        /// <summary>
        /// Upper bounds enforced by the constructor and Load: the playlist count, the map entries
        /// per playlist, and the combined UTF-8 size of all playlists including a fixed 256-byte
        /// allowance for each.
        /// </summary>
        public const int MaxPlaylists = 128;
        public const int MaxMaps = 64;
        public const int MaxCatalogBytes = 128 * 1024;
        /// <summary>
        /// Root attribute names are grouped by their accepted value format, and Validate rejects
        /// any attribute outside these sets except name. Attributes in Booleans accept only the
        /// literal strings 0 and 1.
        /// </summary>
        private static readonly HashSet<string> Booleans = new HashSet<string>(
            ("isArbitrated friendlyFireEnabled allowTaging allowSpectating limitStamina allowInstinctOfTheSurvivor " +
             "allowReviveSetting allowKillCam allowWeaponHud allowReticule minimapShowOnlyRadar showEnemiesOveride " +
             "headshotsOnly canSkipMap kickIdlePlayers joinInProgressAllowed isPrivateGamePlaylist " +
             "isVirginGamingPlaylist bStatisticsReport").Split(' '));
        /// <summary>
        /// These attributes must be plain decimal uint32, with no sign, spaces or separators; U32
        /// performs the check.
        /// </summary>
        private static readonly HashSet<string> Unsigned = new HashSet<string>(
            ("id locNameLineId locDescLineId minPlayersInRound maxPlayersInRound roundTimeInSecs respawnTimeInSecs " +
             "postRoundCountdownInSecs matchCountdownInSecs launchCountdownInSecs minRank maxRank maxScore captureSpeedMultiplier " +
             "firestormTransmissionActivationTime dominationMultiplier healthRegenerationSpeedMultiplier " +
             "iStatisticsCap").Split(' '));
        private static readonly HashSet<string> Signed = new HashSet<string>(
            new[] { "sessionType", "maxAllowedSupportWeaponSlot", "revivePenalty" });
        /// <summary>
        /// These accept any finite, nonnegative float in invariant culture, so the decimal
        /// separator must be a point and never a comma.
        /// </summary>
        private static readonly HashSet<string> Floats = new HashSet<string>(
            new[] { "idleTimeToKickPlayer", "fStatisticMultiplier" });
        /// <summary>
        /// Allowed gamemode values of a map; the default string comparer makes the match
        /// case-sensitive.
        /// </summary>
        private static readonly HashSet<string> Modes = new HashSet<string>(
            new[] { "FCXTeamDeathMatch", "FCXDomination", "FCXFireStorm", "FCXHeadquarters" });

        /// <summary>
        /// Normalized XML and parsed id of each accepted playlist, kept in input order.
        /// </summary>
        private readonly List<string> _xml;
        private readonly List<uint> _ids;
        public int Count { get { return _xml.Count; } }
        /// <summary>
        /// Documents are processed in order, and the first bad one throws, so a catalog object
        /// exists only when every document passed.
        /// </summary>
        public PlaylistCatalog(IEnumerable<string> documents)
        {
            if (documents == null) throw new ArgumentNullException("documents");
            _xml = new List<string>();
            _ids = new List<uint>();
            foreach (string document in documents)
            {
                // The count is checked before adding, so the 129th document is the first one
                // rejected.
                if (_xml.Count == MaxPlaylists)
                    throw new ArgumentException("Too many playlists (maximum " + MaxPlaylists + ").");
                XElement root;
                // DTDs are refused, no external resolver is used, and one document may hold at
                // most 256K characters; parse errors surface as XmlException.
                XmlReaderSettings settings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 256 * 1024 };
                using (StringReader text = new StringReader(document))
                using (XmlReader reader = XmlReader.Create(text, settings)) root = XDocument.Load(reader).Root;
                // Validate may add default attributes to root, so the serialized XML below
                // includes them.
                Validate(root);
                uint id = U32(root, "id");
                // Ids must be unique within one catalog; Load relies on its final constructor call
                // to catch the same id appearing in two files.
                if (_ids.Contains(id)) throw new ArgumentException("Duplicate playlist id " + id + ".");
                string normalized = root.ToString(SaveOptions.DisableFormatting);
                // Each playlist on its own must fit in 65534 UTF-8 bytes.
                if (Encoding.UTF8.GetByteCount(normalized) > ushort.MaxValue - 1)
                    throw new ArgumentException("Playlist XML exceeds the Quazal string byte limit.");
                _ids.Add(id); _xml.Add(normalized);
                // The total is recomputed after each addition: the summed UTF-8 bytes plus 256 per
                // playlist must stay at or under 131072. For example, 100 playlists of 1000 bytes
                // give 100000 + 25600 = 125600 and pass, while 110 of them give 138160 and throw.
                if (_xml.Sum(x => Encoding.UTF8.GetByteCount(x)) + _xml.Count * 256 > MaxCatalogBytes)
                    throw new ArgumentException("Playlist catalog exceeds 128 KiB including wire overhead.");
            }
        }
        /// <summary>
        /// A null directory yields an empty catalog. Files come only from the directory's top level
        /// and are sorted ordinally, so playlist order, and which duplicate gets reported, is the
        /// same on every run.
        /// </summary>
        public static PlaylistCatalog Load(string directory)
        {
            if (directory == null) return new PlaylistCatalog(new string[0]);
            if (!Directory.Exists(directory)) throw new ArgumentException("Playlist directory does not exist: " + directory);
            string[] files = Directory.GetFiles(directory, "*.xml");
            Array.Sort(files, StringComparer.Ordinal);
            if (files.Length > MaxPlaylists) throw new ArgumentException("Too many playlist XML files.");
            List<string> documents = new List<string>();
            foreach (string file in files)
            {
                // File size is checked in bytes before reading, and this error is thrown directly
                // rather than wrapped.
                if (new FileInfo(file).Length > 256 * 1024) throw new ArgumentException("Playlist file too large: " + file);
                // A throwaway single-document catalog validates the file alone. Parse, validation,
                // read and access errors are rewrapped as an ArgumentException that carries the
                // file path and keeps the original as the inner exception.
                try { string document = File.ReadAllText(file); new PlaylistCatalog(new[] { document }); documents.Add(document); }
                catch (Exception error) when (error is XmlException || error is ArgumentException ||
                    error is IOException || error is UnauthorizedAccessException)
                { throw new ArgumentException("Invalid playlist " + file + ": " + error.Message, error); }
            }
            // The raw texts are parsed and validated again here, this time together, which adds
            // the duplicate-id and combined-size checks.
            return new PlaylistCatalog(documents);
        }
        /// <summary>
        /// Builds a fresh list on every call, one row per playlist in catalog order; match_count
        /// and player_count are always 0.
        /// </summary>
        public List<List<OnlineDataService.Field>> Rows()
        {
            List<List<OnlineDataService.Field>> rows = new List<List<OnlineDataService.Field>>();
            for (int i = 0; i < _xml.Count; i++) rows.Add(new List<OnlineDataService.Field> {
                OnlineDataService.Field.Int("id", _ids[i]), OnlineDataService.Field.String("xml", _xml[i]),
                OnlineDataService.Field.Int("match_count", 0), OnlineDataService.Field.Int("player_count", 0) });
            return rows;
        }
        /// <summary>
        /// Validation stops at the first broken rule with an ArgumentException, and missing
        /// optional attributes are filled in on the element itself. Format checks cover only the
        /// attributes actually present, while range checks run after the defaults are set.
        /// </summary>
        private static void Validate(XElement root)
        {
            Require(root != null && root.Name == "CPlaylist", "Root must be CPlaylist (one playlist per file).");
            // Only text directly under the root is checked, so whitespace between elements is
            // allowed.
            Require(!root.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)), "Unexpected text in playlist.");
            foreach (XAttribute attribute in root.Attributes())
            {
                string name = attribute.Name.LocalName;
                Require(attribute.Name.NamespaceName == "", "Namespaces are not supported.");
                // U32 rereads this same attribute from root, and its result is discarded, so only
                // the format is checked here.
                if (Unsigned.Contains(name)) U32(root, name);
                else if (Booleans.Contains(name)) Require(attribute.Value == "0" || attribute.Value == "1", name + " must be 0 or 1.");
                else if (Signed.Contains(name)) { int ignored; Require(Int32.TryParse(attribute.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out ignored), name + " must be int32."); }
                else if (Floats.Contains(name)) { float value; Require(Single.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !Single.IsNaN(value) && !Single.IsInfinity(value) && value >= 0, name + " must be a finite nonnegative float."); }
                else Require(name == "name", "Unknown playlist attribute: " + name);
            }
            // Valid ids run from 1 to 2147483632, so 0 and 2147483633 are rejected. A missing id
            // already fails in U32.
            uint id = U32(root, "id"); Require(id > 0 && id < 2147483633u, "Use a positive, non-reserved playlist id below 0x7FFFFFF1.");
            Require(root.Attribute("sessionType") != null, "sessionType must be explicitly configured.");
            // Defaults are added only when an attribute is absent, so explicit values stay; for
            // example, a playlist without maxRank gets 4294967295.
            Default(root, "minPlayersInRound", "2"); Default(root, "maxPlayersInRound", "12");
            Default(root, "minRank", "0"); Default(root, "maxRank", uint.MaxValue.ToString(CultureInfo.InvariantCulture));
            Default(root, "postRoundCountdownInSecs", "50"); Default(root, "matchCountdownInSecs", "10"); Default(root, "launchCountdownInSecs", "5");
            Default(root, "bStatisticsReport", "1"); Default(root, "iStatisticsCap", "0"); Default(root, "fStatisticMultiplier", "1");
            // With defaults applied, a minPlayersInRound of 1 with a maxPlayersInRound of 12
            // passes, while 0 and 2, 5 and 3, or 2 and 13 fail.
            Require(U32(root, "minPlayersInRound") >= 1 && U32(root, "minPlayersInRound") <= U32(root, "maxPlayersInRound") && U32(root, "maxPlayersInRound") <= 12, "Player limits must be ordered and between 1 and 12.");
            Require(U32(root, "minRank") <= U32(root, "maxRank"), "minRank exceeds maxRank.");
            // mapCycle must be the root's only child element, and maps the only child element of
            // mapCycle.
            XElement cycle = Only(root, "mapCycle"); XElement maps = Only(cycle, "maps");
            Require(!cycle.HasAttributes && !maps.HasAttributes, "mapCycle/maps do not have attributes.");
            // maps needs between 1 and 64 child elements, and the loop below requires each of them
            // to be a map.
            Require(maps.Elements().Any() && maps.Elements().Count() <= MaxMaps, "A playlist needs 1 to 64 maps.");
            foreach (XElement map in maps.Elements())
            {
                Require(map.Name == "map", "Expected map item.");
                // Comparing full XNames also rejects namespaced attributes.
                Require(map.Attributes().All(a => a.Name == "name" || a.Name == "gamemode"), "Map attributes must be name/gamemode; omit versions because of the native version alias.");
                Require(!string.IsNullOrWhiteSpace((string)map.Attribute("name")), "Map needs its verified local name.");
                // A missing gamemode casts to null, which the set does not contain, so it fails
                // too.
                Require(Modes.Contains((string)map.Attribute("gamemode")), "Use a supported canonical MP mode name (co-op uses a separate UI).");
                XElement identity = Only(map, "id");
                // Because XML forbids repeated attribute names, three attributes all drawn from
                // idHigh, idLow and idType means each one appears exactly once.
                Require(!identity.Elements().Any() && identity.Attributes().Count() == 3 && identity.Attributes().All(a => a.Name=="idHigh" || a.Name=="idLow" || a.Name=="idType"), "Map id needs idHigh/idLow/idType only.");
                ulong high = U64(identity, "idHigh"), low = U64(identity, "idLow");
                // idHigh and idLow may not both be 0, and idType must be nonzero.
                Require((high | low) != 0 && U32(identity, "idType") != 0, "Map identity must be a real nonzero local identity.");
            }
        }
        /// <summary>
        /// Requires exactly one child element in total with the given name, then returns it.
        /// </summary>
        private static XElement Only(XElement parent, string name)
        {
            Require(parent.Elements().Count() == 1 && parent.Elements().First().Name == name, "Expected exactly one " + name + " child.");
            return parent.Elements().First();
        }
        private static void Default(XElement e, string name, string value)
        { if (e.Attribute(name) == null) e.SetAttributeValue(name, value); }
        /// <summary>
        /// NumberStyles.None allows only decimal digits, so signs, spaces and hex fail, and a
        /// missing attribute casts to null and fails as well. U64 applies the same rule over the
        /// 64-bit range.
        /// </summary>
        private static uint U32(XElement e, string name) { uint value; Require(UInt32.TryParse((string)e.Attribute(name), NumberStyles.None, CultureInfo.InvariantCulture, out value), name + " must be decimal uint32."); return value; }
        private static ulong U64(XElement e, string name) { ulong value; Require(UInt64.TryParse((string)e.Attribute(name), NumberStyles.None, CultureInfo.InvariantCulture, out value), name + " must be decimal uint64."); return value; }
        /// <summary>
        /// Every validation failure in this class becomes an ArgumentException, which Load catches
        /// and relabels with the file name.
        /// </summary>
        private static void Require(bool valid, string message) { if (!valid) throw new ArgumentException(message); }
    }}
