using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using cyvovel.Quazal;

namespace cyvovel.Services
{
    /// <summary>
    /// Cloud storage of the user content protocol (53).
    ///
    /// A content belongs to the PID that saved it and can be read by anyone;
    /// the search methods deliver metadata only, the data buffer is fetched
    /// with GetContentDB.
    /// </summary>
    public sealed class UserStorageService
    {
        /// <summary>
        /// 0x35 is protocol 53; requests of any other protocol get null.
        /// </summary>
        public const int Protocol = 0x35;

        /// <summary>
        /// Content IDs below 2^32 are plain counter IDs. NewId gives a player PID IDs with the PID
        /// in the top 32 bits, which puts them at or above this value whenever the PID is nonzero.
        /// </summary>
        private const ulong PlayerIdContents = 0x100000000UL;

        private sealed class Content
        {
            public uint TypeId;
            public ulong ContentId;
            public uint Owner;
            public byte[] Properties;
            public byte[] Data;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<ulong, Content> _contents = new Dictionary<ulong, Content>();
        private readonly string _directory;
        /// <summary>
        /// Starts at 1 because Save treats content ID 0 as "create a new one", so no plain content
        /// ever gets ID 0.
        /// </summary>
        private ulong _nextId = 1;

        public UserStorageService(string directory)
        {
            _directory = directory;
            // Without a directory, contents live in memory only, and Write and the deletes skip
            // the disk.
            if (_directory == null) return;

            // the contents survive the server's restart
            Directory.CreateDirectory(_directory);
            // Only .bin files are loaded, so a .tmp left by an interrupted Write is ignored.
            foreach (string file in Directory.GetFiles(_directory, "*.bin"))
            {
                try
                {
                    var content = ReadFile(File.ReadAllBytes(file));
                    _contents[content.ContentId] = content;
                    // The counter is moved past the highest plain ID on disk so new IDs do not
                    // overwrite loaded files. Player IDs are derived from the loaded contents.
                    if (content.ContentId < PlayerIdContents && content.ContentId >= _nextId)
                        _nextId = content.ContentId + 1;
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is EndOfStreamException)
                {
                    // An unreadable file is skipped, and loading goes on with the rest.
                    Log.Warning("user storage: " + file + " not read: " + e.Message);
                }
            }
            Log.Info("user storage: " + _contents.Count + " content(s) in " + _directory);
        }

        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            if (request.Protocol != Protocol) return null;

            try
            {
                var reader = new QuazalReader(request.Parameters);
                byte[] result;
                switch (request.Method)
                {
                    case 1: result = SearchContents(connection, reader); break;
                    case 3: result = Delete(connection, reader); break;
                    case 5: result = Save(connection, reader); break;
                    case 8: result = GetData(connection, reader); break;
                    case 11: result = GetMetaData(connection, reader); break;
                    case 21: result = GetOwnContents(connection, reader); break;
                    case 25: result = SearchContentsByPlayers(connection, reader); break;
                    default: return null;
                }

                if (result != null && reader.Remaining != 0)
                {
                    // a request whose parameters do not end where expected is
                    // read wrong somewhere; the search methods answer an empty list
                    Log.Warning(connection + ": user storage method " + request.Method + ": " + reader.Remaining + " unexpected trailing bytes");
                    return IsSearch(request.Method) ? EmptySearch(request) : null;
                }
                // A method returning null (unknown content, other owner, oversized save) gets this
                // error code.
                return result != null
                    ? Rmc.Success(Protocol, request.CallId, request.Method, result)
                    : Rmc.Error(Protocol, request.CallId, Rmc.CoreInvalidArgument);
            }
            catch (Exception e) when (e is EndOfStreamException || e is InvalidDataException)
            {
                Log.Warning(connection + ": user storage method " + request.Method + " not understood: " + e.Message);
                // Search methods answer with an empty list; the others return null, as for an
                // unknown method.
                return IsSearch(request.Method) ? EmptySearch(request) : null;
            }
            catch (IOException e)
            {
                Log.Warning(connection + ": user storage method " + request.Method + ": not written: " + e.Message);
                // A failed disk write gets its own error code, so the client does not treat the
                // content as saved.
                return Rmc.Error(Protocol, request.CallId, Rmc.CoreException);
            }
        }

        /// <summary>
        /// A content ID for a new content: a player PID gets one in the range
        /// its PID forms in the ID's top half, any other owner the next plain ID.
        /// </summary>
        private ulong NewId(uint owner)
        {
            // The plain counter is returned but not advanced here: every caller must raise _nextId
            // itself. NewId reads _contents, so callers hold _lock.
            if (!Accounts.IsPlayerId(owner)) return _nextId;
            ulong id = ((ulong)owner) << 32;
            foreach (ulong old in _contents.Keys)
            {
                if ((old >> 32) == owner && old >= id) id = old;
            }
            // Example: PID 5 with contents 0x500000001 and 0x500000003 gets 0x500000004. Gaps are
            // never refilled. The first content of PID 5 is 0x500000001.
            return id + 1;
        }

        /// <summary>
        /// Moves the contents of a PID to another one.
        /// </summary>
        public int Rekey(uint oldPid, uint newPid)
        {
            int count = 0;
            lock (_lock)
            {
                // The values are copied because the loop assigns into _contents, which would break
                // enumeration of the dictionary itself.
                foreach (Content content in new List<Content>(_contents.Values))
                {
                    if (content.Owner != oldPid) continue;
                    // move a copy and only replace the old one after the new one
                    // is on disk, or one of them is lost with a failed disk write
                    var moved = new Content
                    {
                        TypeId = content.TypeId,
                        ContentId = content.ContentId,
                        Owner = newPid,
                        Properties = content.Properties,
                        Data = content.Data,
                    };
                    // A failed write leaves that content with oldPid, and count covers only the
                    // moved ones. The content ID is kept, so an ID made for oldPid keeps oldPid in
                    // its top 32 bits.
                    try
                    {
                        Write(moved);
                        _contents[moved.ContentId] = moved;
                        count++;
                    }
                    catch (IOException e)
                    {
                        Log.Warning("user storage: content " + content.ContentId + " not moved to PID " + newPid + ": " + e.Message);
                    }
                }
            }
            if (count > 0) Log.Info("user storage: " + count + " content(s) moved from PID " + oldPid + " to " + newPid);
            return count;
        }

        /// <summary>
        /// Serializes every content of a PID into one buffer — the cloud half
        /// of an account export.
        /// </summary>
        public byte[] ExportBundle(uint pid)
        {
            var mine = new List<Content>();
            lock (_lock)
            {
                foreach (Content content in _contents.Values)
                    if (content.Owner == pid) mine.Add(content);
            }
            // Sorted by ID so the same contents always give the same bundle.
            mine.Sort((a, b) => a.ContentId.CompareTo(b.ContentId));

            var writer = new QuazalWriter().U32((uint)mine.Count);
            foreach (Content content in mine) writer.Buffer(FileBytes(content));
            return writer.ToArray();
        }

        /// <summary>
        /// (Re)creates the contents of a PID from such a buffer. The contents
        /// of the PID are exactly the ones given afterwards.
        /// </summary>
        public void ImportBundle(uint pid, byte[] bundle)
        {
            var reader = new QuazalReader(bundle);
            var imported = new List<Content>();
            for (uint count = reader.U32(); count > 0; count--)
            {
                // The check first runs with the header's count, so a bundle announcing more than
                // 4096 contents fails before any entry is read.
                if (count > 0x1000) throw new InvalidDataException("too many contents");
                var content = ReadFile(reader.Buffer());
                // The owner stored in each entry is ignored; every imported content belongs to
                // pid.
                content.Owner = pid;
                imported.Add(content);
            }
            // Everything is parsed before taking the lock, so a malformed bundle changes nothing.
            if (reader.Remaining != 0) throw new InvalidDataException("trailing bytes");

            lock (_lock)
            {
                var keep = new HashSet<ulong>();
                foreach (Content content in imported)
                {
                    // a content ID another PID uses here is stored under a new one
                    if (_contents.TryGetValue(content.ContentId, out Content taken) && taken.Owner != pid)
                    {
                        ulong id = NewId(pid);
                        // NewId does not advance the plain counter. Player IDs need no counter
                        // because NewId derives them from _contents.
                        if (!Accounts.IsPlayerId(pid)) _nextId++;
                        Log.Info("user storage: content " + content.ContentId + " of PID " + pid + " is used by PID " + taken.Owner + " here; stored as " + id);
                        content.ContentId = id;
                    }

                    // An IOException here ends the import with the entries so far already stored
                    // and no old content removed.
                    Write(content);
                    _contents[content.ContentId] = content;
                    if (content.ContentId >= _nextId && content.ContentId < PlayerIdContents) _nextId = content.ContentId + 1;
                    keep.Add(content.ContentId);
                }
                // a PID kept over a restart still has the contents it saved then
                foreach (Content content in new List<Content>(_contents.Values))
                {
                    // The values are copied because entries are removed while iterating.
                    // File.Delete does not throw for a missing file.
                    if (content.Owner == pid && !keep.Contains(content.ContentId))
                    {
                        if (_directory != null) File.Delete(FilePath(content.ContentId));
                        _contents.Remove(content.ContentId);
                    }
                }
            }
            Log.Info("user storage: " + imported.Count + " content(s) of PID " + pid + " taken from the sync");
        }

        private static bool IsSearch(uint method)
        {
            // Methods 1 and 25 are SearchContents and SearchContentsByPlayers.
            return method == 1 || method == 25;
        }

        private static byte[] EmptySearch(RmcRequest request)
        {
            return Rmc.Success(Protocol, request.CallId, request.Method, new QuazalWriter().U32(0).ToArray());
        }

        private byte[] Save(PrudpConnection connection, QuazalReader reader)
        {
            byte[] properties = ReadProperties(reader);
            byte[] data = reader.Buffer();
            uint typeId = reader.U32();
            ulong contentId = reader.U64();
            // Save checks for trailing bytes itself because Handle's check runs only after Write
            // has already stored the content.
            if (reader.Remaining != 0)
                throw new InvalidDataException(reader.Remaining + " bytes after the content key");

            // refuse a save the game cannot load again: it would be lost on
            // the next boot
            if (data.Length + properties.Length > 0x400 * 200 - 0x40)
            {
                // The limit is 0x400 * 200 - 0x40 = 204736 bytes of data and properties together.
                Log.Warning(connection + ": SaveContentDB " + typeId + "/" + contentId + ": " + data.Length + " bytes is more than can be loaded again");
                return null;
            }

            lock (_lock)
            {
                Content existing = null;
                // A nonzero ID that is not stored yet is created under exactly that ID, so a
                // client may choose the ID.
                if (contentId != 0 && _contents.TryGetValue(contentId, out existing))
                {
                    // a content belongs to the PID that created it
                    if (existing.Owner != connection.Pid || existing.TypeId != typeId)
                    {
                        Log.Warning(connection + ": SaveContentDB " + typeId + "/" + contentId + " belongs to PID " + existing.Owner + " (type " + existing.TypeId + ")");
                        return null;
                    }
                }

                bool created = contentId == 0 || existing == null;
                ulong id = contentId == 0 ? NewId(connection.Pid) : contentId;
                var content = new Content { TypeId = typeId, ContentId = id, Owner = connection.Pid, Properties = properties, Data = data };
                // Written to disk before the dictionary, so a failed write leaves the old content
                // in memory, and Handle answers with the write error.
                Write(content);
                _contents[id] = content;
                // only plain IDs move the counter
                if (id >= _nextId && id < PlayerIdContents) _nextId = id + 1;
                Log.Info(connection + ": SaveContentDB " + (created ? "new " : "") + typeId + "/" + id + ", " + data.Length
                    + " bytes" + Describe(data));
                // The reply carries the ID actually used, so the client learns the ID of a new
                // content.
                return new QuazalWriter().U32(typeId).U64(id).ToArray();
            }
        }

        private byte[] GetData(PrudpConnection connection, QuazalReader reader)
        {
            Content content = Find(connection, reader, "GetContentDB");
            if (content == null) return null;
            Log.Info(connection + ": GetContentDB " + content.TypeId + "/" + content.ContentId + ", " + content.Data.Length + " bytes");
            return new QuazalWriter().Buffer(content.Data).ToArray();
        }

        private byte[] GetMetaData(PrudpConnection connection, QuazalReader reader)
        {
            Content content = Find(connection, reader, "GetMetaData");
            return content != null ? WriteContent(new QuazalWriter(), content).ToArray() : null;
        }

        private byte[] GetOwnContents(PrudpConnection connection, QuazalReader reader)
        {
            uint typeId = reader.U32();
            var matching = new List<Content>();
            lock (_lock)
            {
                foreach (Content content in _contents.Values)
                {
                    if (content.Owner == connection.Pid && content.TypeId == typeId) matching.Add(content);
                }
            }
            matching.Sort((a, b) => a.ContentId.CompareTo(b.ContentId));

            var writer = new QuazalWriter().U32((uint)matching.Count);
            foreach (Content content in matching) WriteContent(writer, content);
            Log.Info(connection + ": GetOwnContents type " + typeId + " -> " + matching.Count);
            return writer.ToArray();
        }

        private sealed class Query
        {
            public uint TypeId;
            public uint Limit;
            /// <summary>
            /// Null when no owner restriction was given.
            /// </summary>
            public uint? Owner;
        }

        /// <summary>
        /// Reads a SearchParam: the type to search for, the zeroed walk fields,
        /// the limit and the restrictions ((field id, value type, value) lists).
        /// Only the owner restriction (field 2) is evaluated.
        /// </summary>
        private static Query ReadQuery(QuazalReader reader)
        {
            var query = new Query { TypeId = reader.U32() };
            // Read and ignored: every search starts at the lowest ID.
            reader.U32(); // lastResultCount
            reader.U32(); // offset
            query.Limit = reader.U32();
            for (uint count = reader.U32(); count > 0; count--)
            {
                uint fieldId = reader.U32();
                byte type = reader.U8();
                switch (type)
                {
                    case 0: break; // any
                    case 1: case 2: case 5: case 6: // u64 values
                        ulong value = reader.U64();
                        // Only an 8-byte value of field 2 counts, truncated to 32 bits; when it is
                        // repeated, the last one wins.
                        if (fieldId == 2) query.Owner = (uint)value;
                        break;
                    // Other values are skipped by their size so the next entry is read from the
                    // right position.
                    case 3: reader.U8(); break;
                    case 4: reader.Bytes(reader.U16()); break;
                    default: throw new InvalidDataException("variant type " + type + " not known");
                }
            }
            return query;
        }

        private byte[] Search(PrudpConnection connection, Query query, Func<Content, bool> match, string method)
        {
            var matching = new List<Content>();
            lock (_lock)
            {
                foreach (Content content in _contents.Values)
                {
                    if (content.TypeId == query.TypeId && match(content)) matching.Add(content);
                }
            }
            matching.Sort((a, b) => a.ContentId.CompareTo(b.ContentId));
            // Sorted before the cut, so the limit keeps the lowest IDs. A limit of 0 means no
            // limit. Example: 10 matches with limit 3 returns the 3 lowest IDs.
            if (query.Limit > 0 && matching.Count > query.Limit)
                matching.RemoveRange((int)query.Limit, (int)(matching.Count - query.Limit));

            var writer = new QuazalWriter().U32((uint)matching.Count);
            foreach (Content content in matching) WriteContent(writer, content);
            Log.Info(connection + ": " + method + " type " + query.TypeId + " -> " + matching.Count);
            return writer.ToArray();
        }

        private byte[] SearchContents(PrudpConnection connection, QuazalReader reader)
        {
            Query query = ReadQuery(reader);
            return Search(connection, query,
                content => !query.Owner.HasValue || content.Owner == query.Owner.Value,
                "SearchContents" + (query.Owner.HasValue ? " of PID " + query.Owner.Value : ""));
        }

        private byte[] SearchContentsByPlayers(PrudpConnection connection, QuazalReader reader)
        {
            var pids = new HashSet<uint>();
            // The PID list comes before the SearchParam. Duplicates collapse, and an empty list
            // matches nothing.
            for (uint count = reader.U32(); count > 0; count--) pids.Add(reader.U32());

            Query query = ReadQuery(reader);
            return Search(connection, query,
                content => pids.Contains(content.Owner) && (!query.Owner.HasValue || content.Owner == query.Owner.Value),
                "SearchContentsByPlayers (" + pids.Count + " player(s))");
        }

        private byte[] Delete(PrudpConnection connection, QuazalReader reader)
        {
            Content content = Find(connection, reader, "DeleteContent");
            // Only the owner may delete; anyone else gets the error reply, like an unknown
            // content, and so does a request with trailing bytes, before anything is deleted.
            if (content == null || content.Owner != connection.Pid || reader.Remaining != 0) return null;

            lock (_lock)
            {
                if (_directory != null) File.Delete(FilePath(content.ContentId));
                _contents.Remove(content.ContentId);
            }
            Log.Info(connection + ": DeleteContent " + content.TypeId + "/" + content.ContentId);
            return new byte[0];
        }

        private Content Find(PrudpConnection connection, QuazalReader reader, string method)
        {
            uint typeId = reader.U32();
            ulong contentId = reader.U64();
            lock (_lock)
            {
                // A content of another type is treated as unknown.
                if (_contents.TryGetValue(contentId, out Content content) && content.TypeId == typeId) return content;
            }
            Log.Warning(connection + ": " + method + ": no content " + typeId + "/" + contentId);
            return null;
        }

        private static QuazalWriter WriteContent(QuazalWriter writer, Content content)
        {
            // Properties are already a count-prefixed list from ReadProperties, so they are
            // written raw, without a length prefix.
            return writer.U32(content.TypeId).U64(content.ContentId).U32(content.Owner).Bytes(content.Properties);
        }

        /// <summary>
        /// Reads a list of content properties — a u32 count, then per entry
        /// u32 field ID, u8 type, value — and reserializes it. The value is
        /// 8 bytes (types 1, 2, 5, 6), one byte (3), a length-prefixed string
        /// (4) or nothing (0); an unknown type stops the reading, as the
        /// length of its value is not known.
        /// </summary>
        private static byte[] ReadProperties(QuazalReader reader)
        {
            var writer = new QuazalWriter();
            // Reserializing takes only the bytes of the list and fails the save on an unknown type
            // before anything is stored.
            uint count = reader.U32();
            writer.U32(count);
            for (uint i = 0; i < count; i++)
            {
                writer.U32(reader.U32());
                byte type = reader.U8();
                writer.U8(type);
                switch (type)
                {
                    case 0: break; // any
                    case 1: case 2: case 5: case 6: writer.Bytes(reader.Bytes(8)); break;
                    case 3: writer.U8(reader.U8()); break;
                    case 4:
                        // The u16 length prefix limits a string value to 65535 bytes.
                        ushort length = reader.U16();
                        writer.U16(length).Bytes(reader.Bytes(length));
                        break;
                    default: throw new InvalidDataException("variant type " + type + " not known");
                }
            }
            return writer.ToArray();
        }

        /// <summary>
        /// Names the content by its first bytes when they start an XML tag.
        /// </summary>
        private static string Describe(byte[] data)
        {
            int length = 0;
            while (length < data.Length && length < 0x28 &&
                   data[length] >= 0x20 && data[length] < 0x7f && data[length] != ' ' && data[length] != '>')
                length++;
            // Example: data "<save a=1>" gives " (<save)". A lone "<" gives nothing because length
            // must exceed 1.
            return length > 1 && data[0] == '<' ? " (" + Encoding.ASCII.GetString(data, 0, length) + ")" : "";
        }

        private string FilePath(ulong contentId) => Path.Combine(_directory, contentId + ".bin");

        /// <summary>
        /// Writes the content into the directory atomically — a crash in the
        /// middle of a save would otherwise leave an unreadable file behind.
        /// Throws when the directory is read-only: the save is answered with
        /// an error instead of being shown to the client as saved.
        /// </summary>
        private void Write(Content content)
        {
            if (_directory == null) return;

            byte[] bytes = FileBytes(content);
            string path = FilePath(content.ContentId);
            string temporary = path + ".tmp";
            try
            {
                using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    file.Write(bytes, 0, bytes.Length);
                    // Flushed to the disk before the rename, so the .bin file always holds either
                    // the old or the new complete content.
                    file.Flush(true);
                }
                // File.Replace needs an existing target and File.Move fails on one, hence the
                // branch.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            catch (UnauthorizedAccessException e)
            {
                // Converted so that Handle's and Rekey's IOException handlers also catch a
                // read-only directory.
                throw new IOException(e.Message, e);
            }
        }

        private static byte[] FileBytes(Content content)
        {
            // Layout of a .bin file and of each bundle entry; ReadFile reads the same order.
            return new QuazalWriter().U32(content.TypeId).U64(content.ContentId).U32(content.Owner)
                .Buffer(content.Properties).Buffer(content.Data).ToArray();
        }

        /// <summary>
        /// Reads a content file written by Write.
        /// </summary>
        private static Content ReadFile(byte[] bytes)
        {
            var reader = new QuazalReader(bytes);
            var content = new Content
            {
                TypeId = reader.U32(),
                ContentId = reader.U64(),
                Owner = reader.U32(),
                Properties = reader.Buffer(),
                Data = reader.Buffer(),
            };
            if (reader.Remaining != 0) throw new InvalidDataException("trailing bytes");
            return content;
        }
    }
}
