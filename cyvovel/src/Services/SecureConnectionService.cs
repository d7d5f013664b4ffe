/*
 * Handles the secure-server side of login. Connect opens a ticket issued by the ticket granting
 * service, takes the session key and PID from it, stores them on the connection, and answers the
 * client's check value plus one. Handle answers Register calls with a connection id and a station
 * URL. Connection ids not set by Connect come from a counter shared by all instances.
 */
using cyvovel.Quazal;
using System;
using System.IO;
using System.Threading;

namespace cyvovel.Services
{
    /// Quazal Rendez-Vous secure connection protocol.
    public sealed class SecureConnectionService
    {
        public const int Protocol = 11;
        private const uint Success = 0x00010001;
        private readonly ServerOptions _options;
        /// <summary>
        /// The counter is static and advanced with Interlocked.Increment, so the first id handed
        /// out is 257 and ids stay unique across threads and instances in this process.
        /// </summary>
        private static int _nextConnectionId = 256;
        public SecureConnectionService(ServerOptions options) { _options = options; }

        /// CONNECT carries <B ticket><B request data>: the ticket holds the session key and the
        /// requester's PID, encrypted with this server's password-derived key; the request data
        /// (PID, connection id, check value) is Kerberos-encrypted with the session key.
        public byte[] Connect(PrudpConnection connection, byte[] payload)
        {
            try
            {
                QuazalReader reader = new QuazalReader(payload);
                byte[] ticket = reader.Buffer(), encryptedData = reader.Buffer();
                // This key derivation must match the one TicketGrantingService.TicketResponse uses
                // for the inner ticket, or no ticket will decrypt.
                byte[] ticketData = Kerberos.Decrypt(Kerberos.DeriveKey(
                    _options.SecureServerPassword, _options.SecureServerPid,
                    _options.KeyIterationsBase, _options.KeyIterationsDivisor), ticket);
                // A null result, or a ticket shorter than the session key plus a 4-byte PID,
                // returns null and leaves the connection without any state.
                if (ticketData == null || ticketData.Length < _options.SessionKeySize + 4)
                { Log.Warning(connection + ": CONNECT ticket is not one of ours (HMAC or length)"); return null; }
                QuazalReader ticketReader = new QuazalReader(ticketData);
                byte[] sessionKey = ticketReader.Bytes(_options.SessionKeySize);
                uint ticketPid = ticketReader.U32();
                // The request data decrypts only with the session key taken from the ticket; 12
                // bytes are needed for the three uint32 values.
                byte[] requestData = Kerberos.Decrypt(sessionKey, encryptedData);
                if (requestData == null || requestData.Length < 12)
                { Log.Warning(connection + ": CONNECT request data doesn't decrypt with the session key"); return null; }
                QuazalReader request = new QuazalReader(requestData);
                uint pid = request.U32(), connectionId = request.U32(), check = request.U32();
                Log.Info(connection + ": secure CONNECT from PID " + pid + " (ticket PID " + ticketPid
                    + "), connection id " + connectionId + ", check 0x" + check.ToString("x8"));
                // The PID from the ticket, which was sealed with the server key, wins over the PID
                // the request states.
                if (pid != ticketPid)
                    Log.Warning(connection + ": CONNECT request PID " + pid + " differs from ticket PID " + ticketPid + "; using the ticket PID");
                connection.SessionKey = sessionKey; connection.Pid = ticketPid; connection.ConnectionId = connectionId;
                // The reply is a buffer holding the check value plus one; for example, 0x00000010
                // is answered with 0x00000011.
                return new QuazalWriter().Buffer(new QuazalWriter().U32(check + 1).ToArray()).ToArray();
            }
            catch (Exception error) when (error is InvalidDataException || error is EndOfStreamException)
            { Log.Warning(connection + ": CONNECT payload is not ticket + request data (" + error.Message + ")"); return null; }
        }

        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            switch (request.Method)
            {
                // Only the first URL in the string list is read. A connection id already set by
                // Connect is kept, and otherwise one is taken from the shared counter. Without a
                // client URL, one is built from the remote endpoint; either way the RVCID with the
                // connection id is appended, so the URL ends in ;RVCID=257, for example.
                case 1: case 4: // Register
                {
                    var reader = new QuazalReader(request.Parameters);
                    uint count = reader.U32();
                    string first = count > 0 ? reader.String() : ""; // string[] parameter
                    if (connection.ConnectionId == 0)
                        connection.ConnectionId = (uint)Interlocked.Increment(ref _nextConnectionId);
                    string url = (first.Length > 0 ? first
                        : "prudp:/address=" + connection.Remote.Address + ";port=" + connection.Remote.Port)
                        + ";RVCID=" + connection.ConnectionId;
                    Log.Info(connection + ": Register, " + count + " URL(s), first \"" + first + "\"; connection id " + connection.ConnectionId);
                    var response = new QuazalWriter().U32(Success).U32(connection.ConnectionId).String(url).ToArray();
                    return Rmc.Success(Protocol, request.CallId, request.Method, response);
                }
                default: return null;
            }
        }
    }
}
