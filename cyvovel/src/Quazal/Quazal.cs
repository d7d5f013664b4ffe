/*
 * Builds and reads the binary layout of Quazal remote calls. QuazalWriter and QuazalReader handle
 * little-endian fields, NUL-terminated strings with a 16-bit prefix, and buffers with a 32-bit
 * prefix. Rc4 is a stateful XOR keystream. Rmc.Request, Error and Success wrap a body behind a
 * 4-byte size and a protocol byte whose high bit marks a request, and RmcRequest.TryParse reverses
 * those three layouts or returns null. Rmc also turns protocol and method ids into names for
 * Describe, and FindStrings scans raw parameter bytes for embedded strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace cyvovel.Quazal
{
    public sealed class QuazalWriter
    {
        /// <summary>
        /// Everything written builds up here in memory, and ToArray copies it out, so the writer
        /// can keep appending after a snapshot.
        /// </summary>
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public QuazalWriter()
        {
            _writer = new BinaryWriter(_stream);
        }

        /// <summary>
        /// Each writer method appends through BinaryWriter, so multi-byte values go out
        /// little-endian. Each returns this so calls chain, e.g. new
        /// QuazalWriter().U32(1).String("a").ToArray().
        /// </summary>
        public QuazalWriter U8(byte value) { _writer.Write(value); return this; }
        public QuazalWriter U16(ushort value) { _writer.Write(value); return this; }
        public QuazalWriter U32(uint value) { _writer.Write(value); return this; }
        public QuazalWriter U64(ulong value) { _writer.Write(value); return this; }
        /// <summary>
        /// Writes raw bytes with no length prefix, so the reader must already know the count and
        /// read them back with Bytes(count).
        /// </summary>
        public QuazalWriter Bytes(byte[] value) { _writer.Write(value); return this; }

        /// <summary>
        /// The prefix counts the bytes plus one NUL terminator, then come the bytes and the NUL:
        /// for 61 62 63 that is 04 00 61 62 63 00. The check caps input at 65534 bytes so the
        /// prefix cannot wrap.
        /// </summary>
        public QuazalWriter StringBytes(byte[] value)
        {
            if (value.Length + 1 > ushort.MaxValue)
                throw new ArgumentException("Quazal string longer than " + (ushort.MaxValue - 1) + " bytes");
            _writer.Write((ushort)(value.Length + 1));
            _writer.Write(value);
            _writer.Write((byte)0);
            return this;
        }

        /// <summary>
        /// Uses the same layout as StringBytes after UTF-8 encoding, and a null string is written
        /// as an empty one, 01 00 00. The limit counts encoded bytes, not characters.
        /// </summary>
        public QuazalWriter String(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length + 1 > ushort.MaxValue)
                throw new ArgumentException("Quazal string longer than " + (ushort.MaxValue - 1) + " bytes");
            _writer.Write((ushort)(bytes.Length + 1));
            _writer.Write(bytes);
            _writer.Write((byte)0);
            return this;
        }

        /// <summary>
        /// Writes a 32-bit length and then the bytes, with no terminator; QuazalReader.Buffer reads
        /// this back.
        /// </summary>
        public QuazalWriter Buffer(byte[] value)
        {
            _writer.Write((uint)value.Length);
            _writer.Write(value);
            return this;
        }

        public byte[] ToArray()
        {
            // Flushing first keeps anything still buffered in the BinaryWriter from being left out
            // of the copy.
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    public sealed class QuazalReader
    {
        private readonly BinaryReader _reader;

        public QuazalReader(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data));
        }

        /// <summary>
        /// Bytes left between the current position and the end of the array.
        /// </summary>
        public int Remaining { get { return (int)(_reader.BaseStream.Length - _reader.BaseStream.Position); } }

        /// <summary>
        /// Fixed-width reads are little-endian and throw BinaryReader's EndOfStreamException when
        /// too few bytes are left, unlike Bytes, which checks first.
        /// </summary>
        public byte U8() { return _reader.ReadByte(); }
        public ushort U16() { return _reader.ReadUInt16(); }
        public uint U32() { return _reader.ReadUInt32(); }
        public ulong U64() { return _reader.ReadUInt64(); }

        public byte[] Bytes(int count)
        {
            // Checking against Remaining makes a negative or oversized count fail with
            // InvalidDataException instead of ReadBytes returning a shorter array.
            if (count < 0 || count > Remaining)
                throw new InvalidDataException("needs " + count + " bytes, " + Remaining + " left");
            return _reader.ReadBytes(count);
        }

        /// <summary>
        /// Reads the size prefix and that many bytes, then drops the last byte as the terminator
        /// without checking that it is zero: 04 00 61 62 63 00 gives 61 62 63. A size of 0 yields
        /// an empty array.
        /// </summary>
        public byte[] StringBytes()
        {
            int size = U16();
            byte[] raw = Bytes(size);
            byte[] result = new byte[Math.Max(0, size - 1)];
            Array.Copy(raw, result, result.Length);
            return result;
        }

        /// <summary>
        /// Decodes all but the last of the size bytes as UTF-8, the inverse of QuazalWriter.String;
        /// the terminator byte is consumed but not inspected.
        /// </summary>
        public string String()
        {
            int size = U16();
            byte[] raw = Bytes(size);
            return Encoding.UTF8.GetString(raw, 0, Math.Max(0, size - 1));
        }

        public byte[] Buffer()
        {
            // A length above int.MaxValue turns negative in the cast, so Bytes rejects it rather
            // than trying to allocate.
            return Bytes((int)U32());
        }
    }

    /// <summary>
    /// RC4 keystream whose permutation and two indices persist across Process calls, so one
    /// instance must see its data in stream order; Clone forks the current position.
    /// </summary>
    public sealed class Rc4
    {
        private readonly byte[] _s = new byte[256];
        private int _i;
        private int _j;

        public Rc4(byte[] key)
        {
            // Key scheduling starts from the identity permutation and swaps each entry with one
            // picked by a running sum of key bytes, repeating the key cyclically. The key needs at
            // least one byte because its length is the modulus.
            for (int i = 0; i < 256; i++) _s[i] = (byte)i;
            int j = 0;
            for (int i = 0; i < 256; i++)
            {
                j = (j + _s[i] + key[i % key.Length]) & 0xff;
                byte temporary = _s[i];
                _s[i] = _s[j];
                _s[j] = temporary;
            }
        }

        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?', and the key schedules with that
        /// byte.
        /// </summary>
        public Rc4(string key) : this(Encoding.ASCII.GetBytes(key)) { }

        /// <summary>
        /// Copies the whole permutation and both indices, so the clone and the original go on from
        /// the same point independently.
        /// </summary>
        private Rc4(Rc4 other)
        {
            other._s.CopyTo(_s, 0);
            _i = other._i;
            _j = other._j;
        }

        public Rc4 Clone() { return new Rc4(this); }

        /// <summary>
        /// XORs each byte with the next keystream byte, and since XOR undoes itself the same call
        /// encrypts and decrypts. Processing "ab" and then "c" equals processing "abc" once,
        /// because _i, _j and _s carry over between calls.
        /// </summary>
        public byte[] Process(byte[] data)
        {
            byte[] output = new byte[data.Length];
            for (int n = 0; n < data.Length; n++)
            {
                _i = (_i + 1) & 0xff;
                _j = (_j + _s[_i]) & 0xff;
                byte temporary = _s[_i];
                _s[_i] = _s[_j];
                _s[_j] = temporary;
                output[n] = (byte)(data[n] ^ _s[(_s[_i] + _s[_j]) & 0xff]);
            }
            return output;
        }
    }

    /// <summary>
    /// Holds one parsed call or reply. For error replies Method stays 0 and ResponseError holds the
    /// code; otherwise ResponseError stays 0.
    /// </summary>
    public sealed class RmcRequest
    {
        public int Protocol;
        public uint CallId;
        public uint Method;
        public byte[] Parameters;
        public bool IsResponse;
        public uint ResponseError;

        public static RmcRequest TryParse(byte[] data)
        {
            // Returns null unless the leading size equals the byte count after it and the body
            // fits a layout written by Rmc.Request, Error or Success. 13 bytes is the smallest
            // request: size 4, protocol 1, call id 4, method 4.
            if (data.Length < 13 || BitConverter.ToUInt32(data, 0) != data.Length - 4) return null;
            // Reading starts after the size field, so the stream length is the body length.
            BinaryReader reader = new BinaryReader(new MemoryStream(data, 4, data.Length - 4));
            RmcRequest request = new RmcRequest();
            // The low 7 bits hold the protocol. 0x7f is an escape meaning the real id follows as a
            // 16-bit value, which leaves a call at least 15 bytes.
            int protocol = reader.ReadByte() & 0x7f;
            if (protocol == 0x7f && data.Length < 15) return null;
            if (protocol == 0x7f) protocol = reader.ReadUInt16();
            request.Protocol = protocol;
            // Rmc.Request sets the high bit of the first body byte, so a clear bit marks a reply.
            request.IsResponse = (data[4] & 0x80) == 0;
            if (request.IsResponse)
            {
                // Both reply kinds need 9 more bytes, a type byte plus two 32-bit fields, so the
                // reads below cannot run past the end.
                if (reader.BaseStream.Length - reader.BaseStream.Position < 9) return null;
                byte responseType = reader.ReadByte();
                if (responseType > 1) return null;
                // An error reply holds the code and then the call id, and nothing may follow.
                if (responseType == 0)
                {
                    request.ResponseError = reader.ReadUInt32();
                    request.CallId = reader.ReadUInt32();
                    request.Parameters = new byte[0];
                    return reader.BaseStream.Position == reader.BaseStream.Length ? request : null;
                }
            }
            // Requests and success replies share call id and then method; the size checks above
            // guarantee these 8 bytes exist.
            request.CallId = reader.ReadUInt32();
            request.Method = reader.ReadUInt32();
            if (request.IsResponse)
            {
                // Success replies must carry the method with bit 0x8000 set, which is then
                // cleared, so 0x8002 becomes method 2.
                if ((request.Method & 0x8000) == 0) return null;
                request.Method &= 0xffff7fff;
            }
            // Whatever follows is kept unparsed as the parameter bytes, possibly empty.
            request.Parameters = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
            return request;
        }

        /// <summary>
        /// Relies on Parameters being set, as TryParse does for every object it returns; protocol
        /// 31, method 8, call 5 gives "News.GetNewsHeaders (protocol 31, method 8, call 5, 4
        /// parameter bytes)" with four parameter bytes.
        /// </summary>
        public string Describe()
        {
            return Rmc.ProtocolName(Protocol) + "." + Rmc.MethodName(Protocol, Method) + " (protocol " + Protocol + ", method " + Method + ", call " + CallId + ", " + Parameters.Length + " parameter bytes)";
        }
    }

    public static class Rmc
    {
        /// <summary>
        /// Codes meant for the errorCode argument of Error.
        /// </summary>
        public const uint CoreNotImplemented = 0x80010002;
        public const uint CoreException = 0x80010005;
        public const uint CoreInvalidArgument = 0x8001000A;

        /// <summary>
        /// Writes the protocol with the request bit, then call id, method and raw parameter bytes
        /// behind a size prefix; TryParse reads it back with IsResponse false.
        /// </summary>
        public static byte[] Request(int protocol, uint callId, uint method, byte[] data)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            WriteProtocol(writer, protocol, true);
            writer.Write(callId);
            writer.Write(method);
            writer.Write(data);
            return WithSize(stream.ToArray());
        }

        /// <summary>
        /// Writes type byte 0, then the error code before the call id, the order TryParse expects.
        /// </summary>
        public static byte[] Error(int protocol, uint callId, uint errorCode)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            WriteProtocol(writer, protocol, false);
            writer.Write((byte)0);
            writer.Write(errorCode);
            writer.Write(callId);
            return WithSize(stream.ToArray());
        }

        /// <summary>
        /// Writes type byte 1, the call id, the method with bit 0x8000 set, then the result bytes.
        /// </summary>
        public static byte[] Success(int protocol, uint callId, uint method, byte[] data)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            WriteProtocol(writer, protocol, false);
            writer.Write((byte)1);
            writer.Write(callId);
            writer.Write(method | 0x8000);
            writer.Write(data);
            return WithSize(stream.ToArray());
        }

        /// <summary>
        /// Ids below 0x7f fit in the low 7 bits of one byte. From 0x7f up, the escape 0x7f is
        /// written and then the id as 16 bits, so request protocol 200 becomes FF C8 00. Ids above
        /// 65535 lose their high bits in the cast.
        /// </summary>
        private static void WriteProtocol(BinaryWriter writer, int protocol, bool request)
        {
            byte flag = request ? (byte)0x80 : (byte)0;
            if (protocol < 0x7f) writer.Write((byte)(protocol | flag));
            else
            {
                writer.Write((byte)(0x7f | flag));
                writer.Write((ushort)protocol);
            }
        }

        private static byte[] WithSize(byte[] body)
        {
            byte[] result = new byte[body.Length + 4];
            // The 4-byte length comes from BitConverter, matching the check that opens TryParse.
            BitConverter.GetBytes((uint)body.Length).CopyTo(result, 0);
            body.CopyTo(result, 4);
            return result;
        }

        /// <summary>
        /// Unlisted ids fall back to "Protocol" plus the number, so naming never fails.
        /// </summary>
        public static string ProtocolName(int protocol)
        {
            switch (protocol)
            {
                case 3: return "NATTraversal";
                case 10: return "TicketGranting";
                case 11: return "SecureConnection";
                case 31: return "News";
                case 35: return "Privileges";
                case 36: return "Tracking";
                case 39: return "Localization";
                case 42: return "GameSession";
                case 45: return "IP2Location";
                case 49: return "UplayWin";
                case 51: return "TitleStorage";
                case 53: return "UserStorage";
                case 101: return "Fc3Frontend";
                case 102: return "FriendsCustom";
                case 106: return "Fc3OnlineData";
                case 107: return "Fc3Intel";
                case 108: return "Fc3Queue";
                case 109: return "Fc3Leaderboard";
                case 111: return "RemoteMonitor";
                case 112: return "Fc3OnlineGameConfig";
                case 114: return "TrackingExtension";
                case 115: return "Fc3Migration";
                default: return "Protocol" + protocol;
            }
        }

        /// <summary>
        /// Table arrays are indexed from method 1, so protocol 31 method 8 gives names[7],
        /// GetNewsHeaders. Any pair without a name, including out-of-range methods for a table,
        /// gives "Method" plus the number.
        /// </summary>
        public static string MethodName(int protocol, uint method)
        {
            if (protocol == 3 && method == 3) return "RequestProbeInitiationExt";
            if (protocol == 31)
            {
                string[] names = { "GetChannels", "GetChannelsByTypes", "GetSubscribableChannels", "GetChannelsByIDs", "GetSubscribedChannels", "SubscribeChannel", "UnsubscribeChannel", "GetNewsHeaders", "GetNewsMessages", "GetNumberOfNews", "GetChannelByType", "GetNewsHeadersByType", "GetNewsMessagesByType" };
                if (method >= 1 && method <= names.Length) return names[method - 1];
            }
            if (protocol == 35 && method == 1) return "GetPrivileges";
            if (protocol == 49 && method == 1) return "GetActions";
            if (protocol == 111 && method == 1) return "GetOptions";
            if (protocol == 42 && method == 21) return "RegisterURLs";
            if (protocol == 45 && method == 1) return "GetLocationFromIP";
            if (protocol == 51)
            {
                if (method == 1) return "BrowseContents";
                if (method == 2) return "BrowseContentsByType";
            }
            if (protocol == 53)
            {
                string[] names = { "SearchContents", "SearchContentsWithTotal", "DeleteContent", "SaveMetaData", "SaveContentDB", "SaveContentAndGetUploadInfo", "UploadEnd", "GetContentDB", "GetContentURL", "GetSlotCount", "GetMetaData", "Like", "Unlike", "IsLiked", "GetFavourites", "MakeFavourite", "RemoveFromFavourites", "ReportInappropriate", "IncrementPlayCount", "UpdateCustomStat", "GetOwnContents", "GetMostPopularTags", "GetTags", "TagContent", "SearchContentsByPlayers", "SearchContentsByPlayersWithTotal" };
                if (method >= 1 && method <= names.Length) return names[method - 1];
            }
            if (protocol == 39)
            {
                if (method == 1) return "GetLocaleCode";
                if (method == 2) return "SetLocaleCode";
            }
            if (protocol == 10)
            {
                switch (method)
                {
                    case 1: return "Login";
                    case 2: return "LoginEx";
                    case 3: return "RequestTicket";
                    case 4: return "GetPID";
                    case 5: return "GetName";
                    case 6: return "LoginWithContext";
                }
            }
            if (protocol == 11)
            {
                switch (method)
                {
                    case 1: return "Register";
                    case 2: return "RequestConnectionData";
                    case 3: return "RequestUrls";
                    case 4: return "RegisterEx";
                    case 5: return "TestConnectivity";
                    case 6: return "UpdateURLs";
                    case 7: return "ReplaceURL";
                    case 8: return "SendReport";
                }
            }
            if (protocol == 36)
            {
                switch (method)
                {
                    case 1: return "SendTag";
                    case 2: return "SendTagAndUpdateUserInfo";
                    case 3: return "SendUserInfo";
                    case 4: return "GetConfiguration";
                    case 5: return "SendTags";
                }
            }
            return "Method" + method;
        }

        /// <summary>
        /// Treats every offset as a 16-bit length that counts a NUL terminator. It keeps the text
        /// when the length is at least 2, fits the data, ends in a zero byte and covers only
        /// printable ASCII 32 to 126. Unrelated bytes can still match this pattern.
        /// </summary>
        public static List<string> FindStrings(byte[] data)
        {
            List<string> result = new List<string>();
            for (int index = 0; index + 2 < data.Length; index++)
            {
                int length = BitConverter.ToUInt16(data, index);
                if (length < 2 || index + 2 + length > data.Length) continue;
                if (data[index + 2 + length - 1] != 0) continue;
                bool printable = true;
                for (int position = 0; position < length - 1 && printable; position++)
                {
                    byte value = data[index + 2 + position];
                    printable = value >= 32 && value < 127;
                }
                if (!printable) continue;
                result.Add(Encoding.ASCII.GetString(data, index + 2, length - 1));
                // Adding 1 + length plus the loop increment lands on the byte after the
                // terminator: 03 00 68 69 00 at offset 0 yields "hi" and the scan resumes at
                // offset 5.
                index += 1 + length;
            }
            return result;
        }
    }

    /// <summary>
    /// Each value is a single bit, so several can be combined in one field.
    /// </summary>
    [Flags]
    public enum PrudpFlags : ushort
    {
        None = 0,
        Ack = 0x01,
        Reliable = 0x02,
        NeedAck = 0x04,
        HasSize = 0x08
    }

    /// <summary>
    /// Type codes stored in one byte.
    /// </summary>
    public enum PrudpType : byte
    {
        Syn = 0,
        Connect = 1,
        Data = 2,
        Disconnect = 3,
        Ping = 4,
        User = 5
    }
}
