/*
 * Serves the ticket granting protocol. A login by username returns the account's PID, an encrypted
 * ticket response and the secure server's URL, and RequestTicket issues a new ticket for an
 * existing PID. Each ticket response carries a fresh session key twice: once readable by the
 * client through its password-derived key, and once inside an inner ticket that
 * SecureConnectionService.Connect opens with the same server key derivation. Methods 4 and 5 map
 * usernames to PIDs and back.
 */
using cyvovel.Quazal;
using System;
using System.Security.Cryptography;

namespace cyvovel.Services
{
    /// Ubisoft "Online Authentication" ticket granting protocol (protocol 10).
    /// Responses: uint32 result (0x00010001 = ok), PID, encrypted ticket, secure connection URL, ...
    public sealed class TicketGrantingService
    {
        public const int Protocol = 10;
        private const uint Success = 0x00010001;
        private readonly ServerOptions _options;
        private readonly Accounts _accounts;
        /// <summary>
        /// One generator per service instance is used for every session key it creates.
        /// </summary>
        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        public TicketGrantingService(ServerOptions options, Accounts accounts) { _options = options; _accounts = accounts; }
        /// <summary>
        /// The URL is rebuilt from the options on each read, and CID, sid, stream and type are
        /// fixed.
        /// </summary>
        public string SecureUrl
        {
            get { return "prudps:/address=" + _options.PublicAddress
                  + ";port=" + _options.SecureConnectionPort + ";CID=1;PID=" + _options.SecureServerPid
                  + ";sid=1;stream=3;type=2"; }
        }
        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            var reader = new QuazalReader(request.Parameters);
            switch (request.Method)
            {
                // Parameters are read in the order each case lists them, and unhandled method
                // numbers return null.
                case 1: case 2: // LoginEx/Login(username)
                    return Login(connection, request, reader.String());
                case 3: // RequestTicket(PID source, PID target)
                    return RequestTicket(connection, request, reader.U32(), reader.U32());
                case 4: // PID of a username
                {
                    // isNew is ignored here, and the PID is returned either way.
                    bool isNew; var account = _accounts.Get(reader.String(), out isNew);
                    return Rmc.Success(Protocol, request.CallId, request.Method,
                        new QuazalWriter().U32(account.Pid).ToArray());
                }
                case 5: // username of a PID
                { var account = _accounts.Get(reader.U32());
                  return Rmc.Success(Protocol, request.CallId, request.Method,
                        new QuazalWriter().String(account?.Name ?? "").ToArray()); }
                default: return null;
            }
        }
        private byte[] Login(PrudpConnection connection, RmcRequest request, string name)
        {
            bool isNew; Account account = _accounts.Get(name, out isNew);
            if (isNew) Log.Info(connection + ": login as new \"" + name + "\": account PID " + account.Pid
                + " with password \"" + Accounts.DefaultPassword + "\"");
            // Each login gets its own session key, so every ticket response is tied to a separate
            // key.
            byte[] sessionKey = NewSessionKey();
            byte[] ticket = TicketResponse(account, sessionKey);
            Log.Info(connection + ": login \"" + name + "\" as PID " + account.Pid + "; secure connection "
                + SecureUrl + " (session key " + _options.SessionKeySize + " bytes, key rounds "
                + _options.KeyIterationsBase + "+PID%" + _options.KeyIterationsDivisor + ")");
            var response = new QuazalWriter()
                .U32(Success).U32(account.Pid)
                .Buffer(ticket)            // login ticket for the account
                .String(SecureUrl).U32(0)  // secure server station
                .String("").String("")     // extended error code / error message
                .ToArray();
            return Rmc.Success(Protocol, request.CallId, request.Method, response);
        }
        private byte[] RequestTicket(PrudpConnection connection, RmcRequest request, uint source, uint target)
        {
            // Only the source PID selects the account; target is logged, but the ticket is always
            // sealed for the secure server.
            Account account = _accounts.Get(source);
            if (account == null)
            { Log.Warning(connection + ": ticket for unknown PID " + source); return null; }
            Log.Info(connection + ": ticket for \"" + account.Name + "\" (PID " + source + ") to PID " + target);
            byte[] sessionKey = NewSessionKey();
            // Unlike Login, this reply holds only the result code and the ticket response.
            var response = new QuazalWriter().U32(Success).Buffer(TicketResponse(account, sessionKey)).ToArray();
            return Rmc.Success(Protocol, request.CallId, request.Method, response);
        }
        /// ticket = Kerberos over (session key, PID) with the secure server's key;
        /// Kerberos response = Kerberos over (session key, secure server PID, ticket) with the
        /// client's password key.
        private byte[] TicketResponse(Account account, byte[] sessionKey)
        {
            byte[] ticket = Kerberos.Encrypt(Kerberos.DeriveKey(_options.SecureServerPassword, _options.SecureServerPid,
                _options.KeyIterationsBase, _options.KeyIterationsDivisor),
                new QuazalWriter().Bytes(sessionKey).U32(account.Pid).ToArray());
            return Kerberos.Encrypt(Kerberos.DeriveKey(account.Password, account.Pid,
                _options.KeyIterationsBase, _options.KeyIterationsDivisor),
                new QuazalWriter().Bytes(sessionKey).U32(_options.SecureServerPid).Buffer(ticket).ToArray());
        }
        /// Fresh random session key of the configured size.
        private byte[] NewSessionKey() { byte[] key = new byte[_options.SessionKeySize]; _random.GetBytes(key); return key; }
    }
}
