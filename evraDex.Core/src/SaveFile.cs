/*
 * Reads and writes save containers in two layouts. The first is a BGFC3S01 marker and two 32-bit
 * lengths, followed by the payload and then a UTF-8 name. The second is picked by a leading 32-bit
 * value of 548, 516 or 1028 and has a fixed-size UTF-16 name field. Read checks the file size and
 * passes the bytes to Decode, which returns the payload and name. ToUbisoft always writes the 548
 * layout. Fingerprint hashes only payload and name, so the same save gives the same hash whichever
 * layout it came from.
 */
using System;
using System.Text;

namespace evraDex.Core
{
    public sealed class SaveFile
    {
        /// <summary>
        /// Payload cap of 64 MiB; Read allows 8192 more bytes of file size for headers and name.
        /// </summary>
        public const int MaxPayload = 64 * 1024 * 1024;
        /// <summary>
        /// UTF-8 without BOM that throws on malformed bytes; Decode turns the
        /// DecoderFallbackException into InvalidDataException.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// UTF-16 little-endian, no BOM, throwing on invalid input like Utf8.
        /// </summary>
        static readonly Encoding Utf16 = new UnicodeEncoding(false, false, true);
        public byte[] Payload { get; }
        public string Name { get; }
        public SaveFile(byte[] payload, string name) { Payload = payload; Name = name; }

        public static SaveFile Read(string path)
        {
            var length = new System.IO.FileInfo(path).Length;
            // Size is checked before ReadAllBytes so oversized files are never loaded; under 8
            // bytes cannot hold either header.
            if (length < 8 || length > MaxPayload + 8192) throw new System.IO.IOException("Invalid save size: " + path);
            return Decode(System.IO.File.ReadAllBytes(path));
        }
        public static SaveFile Decode(byte[] data)
        {
            try
            {
                if (data.Length < 8) throw new System.IO.InvalidDataException("Truncated save header.");
                var ascii = Encoding.ASCII.GetString(data, 0, 8);
                if (ascii == "BGFC3S01")
                {
                    if (data.Length < 16) throw new System.IO.InvalidDataException("Truncated bgFC3 save header.");
                    var payloadLength = BitConverter.ToUInt32(data, 8);
                    var nameBytes = BitConverter.ToUInt32(data, 12);
                    // The sum is done in ulong so large lengths cannot wrap, and it must equal the
                    // file length exactly, e.g. payload 100 and name 10 need a 126-byte file.
                    if (payloadLength > MaxPayload || nameBytes > 4096 || 16UL + payloadLength + nameBytes != (ulong)data.Length)
                        throw new System.IO.InvalidDataException("Invalid bgFC3 save lengths.");
                    var name = Utf8.GetString(data, 16 + (int)payloadLength, (int)nameBytes);
                    // NUL is rejected because the other layout uses it as the name terminator and
                    // ToUbisoft refuses it.
                    if (name.IndexOf('\0') >= 0) throw new System.IO.InvalidDataException("Invalid save name.");
                    var payload = new byte[payloadLength];
                    Buffer.BlockCopy(data, 16, payload, 0, payload.Length);
                    return new SaveFile(payload, name);
                }
                var nameCharacters = BitConverter.ToUInt32(data, 0);
                // Bytes 4 to 7 must be zero.
                if ((nameCharacters != 548 && nameCharacters != 516 && nameCharacters != 1028) || BitConverter.ToUInt32(data, 4) != 0)
                    throw new System.IO.InvalidDataException("Unsupported Ubisoft save header.");
                // The payload follows the header value plus 4: 548 gives 552, 516 gives 520, 1028
                // gives 1032.
                var payloadOffset = (int)nameCharacters + 4;
                var nameOffset = nameCharacters == 548 ? 40 : 8;
                // Name field end equals payloadOffset in each case: 40+512=552, 8+512=520,
                // 8+1024=1032, so the check below also keeps the name read in range.
                var storedBytes = nameCharacters == 1028 ? 1024 : 512;
                if (data.Length < payloadOffset || data.Length - payloadOffset > MaxPayload)
                    throw new System.IO.InvalidDataException("Truncated Ubisoft save.");
                // The whole field is decoded and then cut at the first NUL; a field without any
                // NUL is rejected.
                var storedName = Utf16.GetString(data, nameOffset, storedBytes);
                var terminator = storedName.IndexOf('\0');
                if (terminator < 0) throw new System.IO.InvalidDataException("Unterminated Ubisoft save name.");
                var decoded = new byte[data.Length - payloadOffset];
                Buffer.BlockCopy(data, payloadOffset, decoded, 0, decoded.Length);
                return new SaveFile(decoded, storedName.Substring(0, terminator));
            }
            catch (DecoderFallbackException e) { throw new System.IO.InvalidDataException("Invalid save name encoding.", e); }
        }

        public byte[] ToUbisoft()
        {
            // Capping the name at 510 bytes leaves at least one zero UTF-16 unit in the 512-byte
            // field, the terminator Decode needs.
            if (Payload.Length > MaxPayload || Name.IndexOf('\0') >= 0 || Utf16.GetByteCount(Name) > 510)
                throw new System.IO.InvalidDataException("Save payload or name exceeds the Ubisoft format's limits.");
            // The new array is zero-filled, so bytes 4 to 7 and the unused name field stay zero.
            var result = new byte[552 + Payload.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(548), 0, result, 0, 4);
            var name = Utf16.GetBytes(Name);
            Buffer.BlockCopy(name, 0, result, 40, name.Length);
            Buffer.BlockCopy(Payload, 0, result, 552, Payload.Length);
            return result;
        }

        public string Fingerprint()
        {
            using (var stream = new System.IO.MemoryStream())
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var name = Utf8.GetBytes(Name);
                // The length prefix keeps payload and name apart, so payload "ab" with name "c"
                // hashes differently from "a" with "bc".
                var length = BitConverter.GetBytes(Payload.Length);
                stream.Write(length, 0, length.Length);
                stream.Write(Payload, 0, Payload.Length);
                stream.Write(name, 0, name.Length);
                return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
