using System;
using System.Collections.Generic;
using System.IO;
using cyvovel.Quazal;
using cyvovel.Services;
using cyvovel.Sync;

namespace cyvovel
{
    /// <summary>
    /// The server as one whole: every service behind the authentication, secure connection and
    /// NAT detection servers, the HTTP server of the player data sync and the LAN discovery
    /// responder. One server runs at a time; LanHost drives it.
    /// </summary>
    public static class CYVOVEL
    {
        /// <summary>A game that sent nothing for this long no longer counts as online.</summary>
        private static readonly TimeSpan OnlineIdleLimit = TimeSpan.FromMinutes(1);

        private static readonly object _lock = new object();
        private static PrudpServer _authentication;
        private static PrudpServer _secure;
        private static PrudpServer _natDetect;
        private static FriendEventsService _friendEvents;
        private static HttpServer _http;
        private static Discovery _discovery;

        /// <summary>The name the host is shown under.</summary>
        public static string HostLabel { get; set; }

        /// <summary>Whether the LAN discovery responder is listening.</summary>
        public static bool DiscoveryRunning { get { return _discovery != null; } }

        /// <summary>The players whose games are connected to the secure server; 0 when nothing runs.</summary>
        public static int PlayerCount { get { return Online().Count; } }

        /// <summary>
        /// Creates every service and starts the servers. A start that fails throws; Stop then
        /// ends what was started.
        /// </summary>
        public static void Start(ServerOptions options)
        {
            lock (_lock)
            {
                if (options.LogDirectory != null)
                    Log.OpenFile(options.LogDirectory);
                Log.Verbose = options.Diagnostics;

                var accounts = new Accounts(options.PlayersFile);
                var online = new OnlineDataService(options.OnlineDataDirectory, null, PlaylistCatalog.Load(options.PlaylistDirectory));
                var storage = new UserStorageService(options.UserStorageDirectory);
                if (options.SyncDirectory != null)
                {
                    online.PlayersDirectory = Path.Combine(options.SyncDirectory, "players");
                    online.HostId = HostId.Load(options.SyncDirectory);
                }
                var sessions = new GameSessionService();
                var news = new NewsService();
                var localization = new LocalizationService();
                var tracking = new TrackingService();
                var ticketGranting = new TicketGrantingService(options, accounts);
                var secureConnection = new SecureConnectionService(options);
                var leaderboard = new LeaderboardService(online);
                var lanPlayers = new LanPlayersService(accounts, sessions, Online);
                var startup = new StartupService();

                Func<PrudpConnection, RmcRequest, byte[]> handler = (connection, request) =>
                {
                    switch (request.Protocol)
                    {
                        case TicketGrantingService.Protocol: return ticketGranting.Handle(connection, request);
                        case SecureConnectionService.Protocol: return secureConnection.Handle(connection, request);
                        case TrackingService.Protocol: return tracking.Handle(connection, request);
                        case LocalizationService.Protocol: return localization.Handle(connection, request);
                    }
                    return news.Handle(connection, request) ?? sessions.Handle(connection, request)
                        ?? online.Handle(connection, request) ?? storage.Handle(connection, request)
                        ?? leaderboard.Handle(connection, request) ?? lanPlayers.Handle(connection, request)
                        ?? startup.Handle(connection, request);
                };

                _authentication = new PrudpServer("authentication", options.AuthenticationPort, options) { Handler = handler };
                _secure = new PrudpServer("secure", options.SecureConnectionPort, options)
                {
                    Handler = handler,
                    ConnectHandler = secureConnection.Connect
                };
                _natDetect = new PrudpServer("NAT detection", options.NatDetectPort, options);
                sessions.Notify = _secure.Notify;
                online.Notify = _secure.Notify;
                _friendEvents = new FriendEventsService(Online, sessions.CurrentSession) { Notify = _secure.Notify };
                _http = new HttpServer(options.PublicAddress, options.HttpPort,
                    new SyncService(accounts, online, storage, pid => Online().Contains(pid), options.SyncDirectory));

                _authentication.Start();
                _secure.Start();
                _natDetect.Start();
                _friendEvents.Start();
                _http.Start();

                // Without discovery the host still serves the games that know its address.
                var discovery = new Discovery(() => new QuazalWriter().Bytes(lanPlayers.Roster()).String(HostLabel).ToArray());
                try
                {
                    discovery.Start();
                    _discovery = discovery;
                }
                catch (IOException e)
                {
                    discovery.Stop();
                    Log.Warning(e.Message + "; the host is not found by LAN discovery");
                }
            }
        }

        /// <summary>
        /// Ends every server, timer and listener that Start made; does nothing when nothing runs.
        /// </summary>
        public static void Stop()
        {
            lock (_lock)
            {
                _friendEvents?.Stop();
                _authentication?.Stop();
                _secure?.Stop();
                _natDetect?.Stop();
                _http?.Stop();
                _discovery?.Stop();
                _friendEvents = null;
                _http = null;
                _discovery = null;
                _authentication = _secure = _natDetect = null;
            }
        }

        /// <summary>The PIDs of the games connected to the secure server that were heard from lately.</summary>
        private static List<uint> Online()
        {
            PrudpServer secure = _secure;
            return secure == null ? new List<uint>() : secure.ConnectedPids(OnlineIdleLimit);
        }
    }
}
