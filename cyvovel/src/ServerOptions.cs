using System.Net;

namespace cyvovel
{
    /// <summary>
    /// Options of the server.
    /// </summary>
    public sealed class ServerOptions
    {
        /// <summary>The port of the HTTP server.</summary>
        public int HttpPort { get; set; } = 80;

        /// <summary>The authentication port.</summary>
        public int AuthenticationPort { get; set; } = 21005;

        /// <summary>The secure connection port.</summary>
        public int SecureConnectionPort { get; set; } = 21006;

        /// <summary>The port for NAT detection.</summary>
        public int NatDetectPort { get; set; } = 21007;

        /// <summary>The network key used to obfuscate the authentication messages.</summary>
        public string Rc4Key { get; set; } = "<network-key>";

        /// <summary>The address of the public IP.</summary>
        public IPAddress PublicAddress { get; set; }

        /// <summary>The access key sum, if one is given.</summary>
        public int? AccessKeySum { get; set; }

        /// <summary>Always claim that Passport authenticates the player (the server's kill switch).</summary>
        public bool PassportKillSwitch { get; set; } = true;

        /// <summary>The Passport key stretching iteration base.</summary>
        public int KeyIterationsBase { get; set; } = 65000;

        /// <summary>The Passport key stretching iteration divisor.</summary>
        public int KeyIterationsDivisor { get; set; } = 0x0400;

        /// <summary>The length of the Passport session key in bytes.</summary>
        public int SessionKeySize { get; set; } = 16;

        /// <summary>The secure server's Passport partner ID.</summary>
        public uint SecureServerPid { get; set; } = 2;

        /// <summary>The secure server's Passport partner password.</summary>
        public string SecureServerPassword { get; set; } = "<secure-server-password>";

        /// <summary>Where the server saves the event logs.</summary>
        public string LogDirectory { get; set; }

        /// <summary>The diagnostics mode: every packet is logged at all times.</summary>
        public bool Diagnostics { get; set; }

        /// <summary>The registered players file.</summary>
        public string PlayersFile { get; set; }

        /// <summary>The directory of the persistent per-player state.</summary>
        public string OnlineDataDirectory { get; set; }

        /// <summary>The directory of the per-player storage for arbitrary keys.</summary>
        public string UserStorageDirectory { get; set; }

        /// <summary>The file synchronization directory.</summary>
        public string SyncDirectory { get; set; }

        /// <summary>The directory of the uploaded band playlists and image segments.</summary>
        public string PlaylistDirectory { get; set; }
    }
}
