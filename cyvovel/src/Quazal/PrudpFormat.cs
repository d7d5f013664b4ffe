namespace cyvovel.Quazal
{
    /// <summary>
    /// Sizes of two PRUDP header fields that vary between clients; the
    /// length of a client's syn packet tells which it uses.
    /// </summary>
    public sealed class PrudpFormat
    {
        /// <summary>
        /// 1-byte type/flags and 1-byte checksum, the same as a 15-byte syn.
        /// </summary>
        public static readonly PrudpFormat Default = new PrudpFormat();

        /// <summary>
        /// The format a client betrays by the length of its syn packet:
        /// 15 bytes = 1/1, 16 bytes = 2/1, 18 bytes = 1/4, 19 bytes = 2/4 —
        /// null when none fits.
        /// </summary>
        public static PrudpFormat FromSynLength(int length)
        {
            // Starting from 15 bytes, a 2-byte type/flags field adds 1 and a 4-byte checksum adds
            // 3: 16, 18 or 19.
            switch (length)
            {
                case 15: return new PrudpFormat { TypeFlagsSize = 1, ChecksumSize = 1 };
                case 16: return new PrudpFormat { TypeFlagsSize = 2, ChecksumSize = 1 };
                case 18: return new PrudpFormat { TypeFlagsSize = 1, ChecksumSize = 4 };
                case 19: return new PrudpFormat { TypeFlagsSize = 2, ChecksumSize = 4 };
                // Any other length matches no known format; the caller gets null.
                default: return null;
            }
        }

        /// <summary>bytes of the packet type and flags field</summary>
        public int TypeFlagsSize { get; private set; } = 1;

        /// <summary>bytes of the trailing packet checksum</summary>
        public int ChecksumSize { get; private set; } = 1;

        public override string ToString()
        {
            return TypeFlagsSize + "-byte type/flags, " + ChecksumSize + "-byte checksum";
        }
    }
}
