using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace cyvovel.Quazal {
    // one game on the other end of a virtual port: its connection signatures,
    // its sequence numbers, the session keys, and the calls it has made
    public sealed class PrudpConnection {
        public IPEndPoint Remote;
        public byte ServerPort;
        public byte ClientPort;
        public uint ServerSignature;
        public uint ClientSignature;
        public byte ServerSessionId;
        public bool UseHasSize;
        public byte[] SessionKey;
        public uint Pid;

        /// <summary>
        /// A ushort, so it wraps from 65535 to 0 in unchecked arithmetic.
        /// </summary>
        public ushort NextSequence = 1;   // next sequence number the server sends with
        /// <summary>
        /// Set at creation, so a new connection counts as just heard from.
        /// </summary>
        public DateTime LastReceived = DateTime.UtcNow;
        /// <summary>
        /// Sequence numbers; a set keeps a repeated number only once.
        /// </summary>
        public readonly HashSet<ushort> Received = new HashSet<ushort>();
        public readonly MemoryStream Fragments = new MemoryStream();
        /// <summary>
        /// Keyed by sequence number, so at most one pending packet per number.
        /// </summary>
        public readonly Dictionary<ushort, Pending> Unacknowledged = new Dictionary<ushort, Pending>();
        public readonly HashSet<uint> ServerCalls = new HashSet<uint>();
        public uint ConnectionId;
        public string LocaleCode;
        public byte[] Key;
        public Rc4 Decrypt;
        public Rc4 Encrypt;
        public bool? Rc4PerPacket;
        public string PayloadVariant;

        public sealed class Pending {
            public byte[] Data;
            public DateTime Sent;
            public int Tries;
        }

        public override string ToString() { return Remote.ToString(); }
    }
}
