/*
 * Reads and writes PRUDP datagrams whose header layout depends on a PrudpFormat: type and flags
 * share one or two bytes, SYN and CONNECT add a connection signature, DATA adds a fragment id, and
 * the HasSize flag puts a 16-bit length before the payload. Parse and Serialize handle the fields
 * in the same order, so a field added to one must be added to the other at the same position.
 * Parse stores the trailing checksum as read. Serialize computes the checksum with Checksum8 over
 * the bytes it has just written.
 */
using System;
using System.IO;

namespace cyvovel.Quazal {
    // one PRUDP packet: a datagram to or from a game
    public sealed class PrudpPacket {
        public byte Source;            // virtual port the packet comes from
        public byte Destination;       // virtual port it goes to
        public PrudpType Type;
        public PrudpFlags Flags;
        public byte SessionId;
        public uint Signature;
        public ushort Sequence;
        public uint ConnectionSignature;  // sent in SYN and CONNECT
        public byte FragmentId;        // DATA only
        public byte[] Payload = new byte[0];
        public uint Checksum;          // recomputed when the packet is serialized

        // SYN and CONNECT packets carry a connection signature
        public bool HasConnectionSignature {
            get { return Type == PrudpType.Syn || Type == PrudpType.Connect; }
        }

        public static PrudpPacket Parse(byte[] data, PrudpFormat format) {
            PrudpPacket packet = new PrudpPacket();
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            packet.Source = r.ReadByte();
            packet.Destination = r.ReadByte();
            if (format.TypeFlagsSize == 1) {
                byte typeFlags = r.ReadByte();
                // In the one-byte layout the low 3 bits hold the type and the upper 5 bits hold
                // the flags. For example, 0x49 gives type 1 and flags 9.
                packet.Type = (PrudpType)(typeFlags & 0x07);
                packet.Flags = (PrudpFlags)(typeFlags >> 3);
            } else {
                ushort typeFlags = r.ReadUInt16();
                // In the two-byte layout the low 4 bits hold the type and the remaining 12 bits
                // hold the flags.
                packet.Type = (PrudpType)(typeFlags & 0x0F);
                packet.Flags = (PrudpFlags)(typeFlags >> 4);
            }
            packet.SessionId = r.ReadByte();
            packet.Signature = r.ReadUInt32();
            packet.Sequence = r.ReadUInt16();
            if (packet.HasConnectionSignature)
                packet.ConnectionSignature = r.ReadUInt32();
            if (packet.Type == PrudpType.Data)
                packet.FragmentId = r.ReadByte();

            // the payload is everything up to the checksum
            int payloadEnd = data.Length - format.ChecksumSize;
            // This can go negative when the datagram is shorter than its header plus checksum. The
            // check below catches that.
            int payloadLength = payloadEnd - (int)r.BaseStream.Position;
            // with HasSize the payload is preceded by its size, which must match
            if ((packet.Flags & PrudpFlags.HasSize) != 0) {
                int size = r.ReadUInt16();
                // The length is recomputed after the 2-byte size field, so the size is compared
                // with the bytes that actually remain. For example, a 20-byte packet with a 4-byte
                // checksum and position 14 leaves 2 bytes, so the size must be 2.
                payloadLength = payloadEnd - (int)r.BaseStream.Position;
                if (size != payloadLength)
                    throw new InvalidDataException("payload size " + size + " but " +
                        payloadLength + " bytes in the packet");
            }
            if (payloadLength < 0)
                throw new InvalidDataException("packet too short (" + data.Length + " bytes)");
            packet.Payload = r.ReadBytes(payloadLength);
            // Any format whose checksum size is not 1 is read as a 4-byte checksum.
            packet.Checksum = format.ChecksumSize == 1
                ? r.ReadByte() : r.ReadUInt32();
            return packet;
        }

        public byte[] Serialize(PrudpFormat format, int accessKeySum) {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Source);
            w.Write(Destination);
            if (format.TypeFlagsSize == 1)
                w.Write((byte)((byte)Type | ((ushort)Flags << 3)));
            else
                w.Write((ushort)((byte)Type | ((ushort)Flags << 4)));
            w.Write(SessionId);
            w.Write(Signature);
            w.Write(Sequence);
            if (HasConnectionSignature)
                w.Write(ConnectionSignature);
            if (Type == PrudpType.Data)
                w.Write(FragmentId);
            if ((Flags & PrudpFlags.HasSize) != 0)
                w.Write((ushort)Payload.Length);
            w.Write(Payload);
            w.Flush();

            byte[] packet = ms.ToArray();
            // The checksum covers the header and payload written so far. It is also stored back
            // into Checksum. In the 4-byte layout this 8-bit value is written zero-extended.
            Checksum = Checksum8(packet, packet.Length, accessKeySum);
            if (format.ChecksumSize == 1)
                w.Write((byte)Checksum);
            else
                w.Write(Checksum);
            w.Flush();
            return ms.ToArray();
        }

        // 8-bit checksum of everything before it: the bytes summed as 32-bit words, folded into
        // a byte, and added to the access key and the trailing bytes.
        public static byte Checksum8(byte[] data, int length, int accessKeySum) {
            uint sum = 0;
            // Rounds the length down to a multiple of 4. For example, a length of 11 sums bytes
            // 0–7 as two 32-bit words and adds bytes 8–10 one at a time.
            int wordBytes = length & ~3;
            for (int i = 0; i < wordBytes; i += 4)
                sum += BitConverter.ToUInt32(data, i);
            int checksum = accessKeySum;
            for (int i = wordBytes; i < length; i++)
                checksum += data[i];
            // Folds the word sum by adding its four bytes. Both the uint sum and the final byte
            // cast wrap on overflow.
            checksum += (int)(sum & 0xFF) + (int)((sum >> 8) & 0xFF) +
                (int)((sum >> 16) & 0xFF) + (int)(sum >> 24);
            return (byte)checksum;
        }

        public override string ToString() {
            string s = Type + (Flags != 0 ? "[" + Flags + "]" : "") + " " +
                "src=0x" + Source.ToString("x2") + " dst=0x" + Destination.ToString("x2") +
                " session=0x" + SessionId.ToString("x2") + " sig=0x" + Signature.ToString("x8") +
                " seq=" + Sequence;
            if (HasConnectionSignature)
                s += " connsig=0x" + ConnectionSignature.ToString("x8");
            if (Type == PrudpType.Data)
                s += " fragment=" + FragmentId;
            return s + " payload=" + Payload.Length;
        }
    }
}
