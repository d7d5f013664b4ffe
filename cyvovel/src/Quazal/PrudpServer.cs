/*
 * Runs a PRUDP endpoint on one UDP socket. A background thread receives datagrams, and under a
 * single lock Handle parses each one using a header layout fixed by the first packet, tracks
 * connections keyed by remote endpoint, and acknowledges and deduplicates packets before passing
 * DATA payloads to Receive. Receive picks the RC4 key and stream mode, reassembles fragments and
 * hands complete messages to Dispatch, which calls Handler and returns the answer through
 * SendMessage. SendMessage splits, prefixes and encrypts reliable packets and records each in the
 * connection's unacknowledged table, which a one-second timer resends from. Notify reuses that
 * sending path for server-initiated requests, and Start must run first because Send uses the
 * socket it creates.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace cyvovel.Quazal
{
    /// <summary>
    /// A PRUDP server: handshake, acknowledgements and resends, RC4-encrypted
    /// RMC messages, their optional compression type byte and fragmentation.
    /// The header layout is taken from the length of the first SYN
    /// (<see cref="PrudpFormat.FromSynLength"/>).
    /// </summary>
    public sealed class PrudpServer
    {
        /// <summary>Payload bytes per packet; larger answers are sent in fragments.</summary>
        private const int MaxFragmentPayload = 800;

        /// <summary>The largest message that may be sent.</summary>
        public const int MaxMessage = 200 * 1024;

        /// <summary>
        /// Guards _connections and all per-connection state; the receive loop, the resend timer and
        /// the public methods all take it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _name;
        private readonly int _port;
        private readonly ServerOptions _options;
        /// <summary>
        /// Connections are keyed by the remote endpoint's text, so one address and port have at
        /// most one connection, and a new SYN from it replaces the old one.
        /// </summary>
        private readonly Dictionary<string, PrudpConnection> _connections = new Dictionary<string, PrudpConnection>();
        /// <summary>
        /// Used only inside Handle, which runs under the lock.
        /// </summary>
        private readonly Random _random = new Random();
        private Socket _socket;
        private Thread _thread;
        private Timer _resendTimer;
        private volatile bool _running;
        /// <summary>
        /// Chosen once from the first non-probe packet and never changed; Send falls back to the
        /// default layout before then.
        /// </summary>
        private PrudpFormat _format;
        /// <summary>
        /// Low byte of the access key's byte sum used in checksums; null until configured or
        /// learned by CheckChecksum, and Send writes 0 while it is null.
        /// </summary>
        private int? _accessKeySum;
        /// <summary>
        /// Ensures the warning about checksums that aren't one byte is logged only once.
        /// </summary>
        private bool _warnedChecksumSize;
        /// <summary>
        /// Next call ID for server-initiated requests; Notify takes one each time and records it in
        /// the connection's ServerCalls, which Dispatch checks to recognise the client's response.
        /// </summary>
        private uint _nextServerCallId = 0x40000000;

        /// <summary>Handles an RMC request and returns the response payload.</summary>
        public Func<PrudpConnection, RmcRequest, byte[]> Handler { get; set; }

        /// <summary>
        /// Handles the payload of a client's CONNECT packet and may return one for our CONNECT packet.
        /// </summary>
        public Func<PrudpConnection, byte[], byte[]> ConnectHandler { get; set; }

        /// <summary>
        /// Stores the settings only; no socket exists until Start.
        /// </summary>
        public PrudpServer(string name, int port, ServerOptions options)
        {
            _name = name;
            _port = port;
            _options = options;
            // A configured sum stays fixed; otherwise it is learned from the first packet.
            _accessKeySum = options.AccessKeySum;
        }

        /// <summary>
        /// Opens and binds the socket before starting the receive thread and the resend timer;
        /// _running is set before the thread starts so that Run enters its loop.
        /// </summary>
        public void Start()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Don't let Windows turn a port unreachable into a connection
            // reset on the whole socket.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) _socket.IOControl(unchecked((int)0x9800000C), new byte[4], null);
            UdpBinding.Bind(_socket, _options.PublicAddress, _port, _name);
            _running = true;
            // A background thread, so it doesn't keep the process alive on its own.
            _thread = new Thread(Run) { IsBackground = true, Name = _name };
            _thread.Start();
            // Resend overdue packets: the transport is reliable over
            // plain UDP, so a lost packet must not lose a request.
            _resendTimer = new Timer(_ => Resend(), null, 1000, 1000);
            Log.Info($"{_name} (PRUDP) on UDP {_socket.LocalEndPoint}");
        }

        /// <summary>
        /// Clearing _running first lets Run treat the socket error caused by Close as the end of
        /// its loop; closing the socket also makes a blocked ReceiveFrom throw.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _resendTimer?.Dispose();
            _socket?.Close();
        }

        /// <summary>
        /// The PIDs of the authenticated connections, optionally only those
        /// that sent something within <paramref name="maxIdle"/>.
        /// </summary>
        public List<uint> ConnectedPids(TimeSpan? maxIdle = null)
        {
            // Only connections with a PID and a session key are counted, and duplicates are
            // skipped, so a PID with two connections appears once.
            lock (_lock)
            {
                var pids = new List<uint>();
                var now = DateTime.UtcNow;
                foreach (var connection in _connections.Values)
                {
                    if (connection.Pid == 0 || connection.SessionKey == null || pids.Contains(connection.Pid))
                        continue;
                    // With maxIdle of 5 minutes, a connection last heard 6 minutes ago is left
                    // out; without maxIdle, idle time is ignored.
                    if (maxIdle.HasValue && now - connection.LastReceived > maxIdle.Value)
                        continue;
                    pids.Add(connection.Pid);
                }
                return pids;
            }
        }

        /// <summary>
        /// Sends a notification request to the connection of <paramref name="pid"/>;
        /// returns whether there was one to send it to.
        /// </summary>
        public bool Notify(uint pid, byte[] parameters)
        {
            lock (_lock)
            {
                foreach (var connection in _connections.Values)
                {
                    // Stops at the first matching connection; it needs a chosen payload key as
                    // well as a session key, because SendMessage encrypts with it.
                    if (connection.Pid != pid || connection.SessionKey == null || connection.Key == null)
                        continue;

                    var callId = _nextServerCallId++;
                    // Recorded so that Dispatch treats the client's response to this call as
                    // expected rather than unsolicited.
                    connection.ServerCalls.Add(callId);
                    // Goes through the same fragmentation, encryption and resend path as answers
                    // to requests.
                    SendMessage(connection, Rmc.Request(14, callId, 1, parameters));
                    Log.Info($"{_name}: notification sent to PID {pid}, call {callId}");
                    return true;
                }
                return false;
            }
        }

        private void Run()
        {
            // 64 KiB covers the largest UDP datagram, so ReceiveFrom never has to truncate one.
            var buffer = new byte[0x10000];
            while (_running)
            {
                // A fresh endpoint on each pass; ReceiveFrom overwrites it with the sender's
                // address.
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = _socket.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException e)
                {
                    // After Stop, the error comes from the closed socket and the loop ends;
                    // otherwise the error is logged and receiving continues.
                    if (!_running) break;
                    Log.Warning($"{_name}: receive failed: {e.Message}");
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                // Copied out because the buffer is reused for the next datagram.
                var data = new byte[length];
                Array.Copy(buffer, data, length);
                try
                {
                    // Each datagram is handled fully under the lock, so the resend timer never
                    // sees half-updated state; any exception is logged and doesn't end the loop.
                    lock (_lock)
                        Handle(data, (IPEndPoint)remote);
                }
                catch (Exception e)
                {
                    Log.Error($"{_name}: {remote}: {e}");
                }
            }
        }

        /// <summary>
        /// Processes one datagram: NAT probes, layout detection, parsing, the checksum check, then
        /// handling by packet type. Acknowledgements only clear pending resends, SYN creates the
        /// connection, CONNECT completes it, DATA is acknowledged, deduplicated and decrypted, and
        /// DISCONNECT removes it.
        /// </summary>
        private void Handle(byte[] data, IPEndPoint remote)
        {
            Log.Debug($"{_name} < {remote} {data.Length} bytes{Hex.Dump(data)}");

            // NAT probe: answered with the bytes from offset 10 and a fresh checksum.
            if (data.Length == 26 && data[0] == 0x71)
            {
                // The 15 bytes copied from offsets 10 to 24 of the 26 fill reply bytes 0 to 14,
                // and byte 15 gets the one-byte checksum over those 15 with an initial value of 0.
                var reply = new byte[16];
                Array.Copy(data, 10, reply, 0, 15);
                reply[15] = PrudpPacket.Checksum8(reply, 15, 0);
                Log.Debug($"{_name}: {remote}: NATEcho, Storm reply{Hex.Dump(reply)}");
                // Answered straight away, without touching any connection state or the header
                // layout.
                _socket.SendTo(reply, remote);
                return;
            }

            // The first packet's length decides the header layout once.
            if (_format == null)
            {
                // Probes return earlier, so only the first other datagram decides; if its length
                // matches no known SYN, the default layout is kept for the rest of the server's
                // life.
                _format = PrudpFormat.FromSynLength(data.Length);
                if (_format == null)
                {
                    _format = PrudpFormat.Default;
                    Log.Warning($"{_name}: first packet is {data.Length} bytes, not a known SYN length; assuming {_format}");
                }
                else
                {
                    Log.Info($"{_name}: header layout from the first SYN: {_format}");
                }
            }

            PrudpPacket packet;
            try
            {
                // Only malformed-data and truncation errors are caught here; such a packet is
                // dropped with a warning.
                packet = PrudpPacket.Parse(data, _format);
            }
            catch (Exception e) when (e is System.IO.InvalidDataException || e is System.IO.EndOfStreamException)
            {
                Log.Warning($"{_name}: {remote}: not a PRUDP v0 packet ({e.Message})");
                return;
            }

            // Runs on the raw bytes only after parsing succeeded; it only logs, and on the first
            // checked packet it learns the key sum.
            CheckChecksum(data, remote);
            Log.Debug($"{_name} < {remote} {packet}");

            // Because the endpoint text is the key, the same client coming from a new port counts
            // as a new connection.
            var key = remote.ToString();
            PrudpConnection connection;
            _connections.TryGetValue(key, out connection);
            // Any parsed packet refreshes LastReceived, acknowledgements and pings included;
            // ConnectedPids uses it to measure idleness.
            if (connection != null)
                connection.LastReceived = DateTime.UtcNow;

            if ((packet.Flags & PrudpFlags.Ack) != 0)
            {
                // Acknowledgements carry no data and are not acknowledged themselves.
                if (connection != null && connection.Unacknowledged.Remove(packet.Sequence))
                    Log.Debug($"{_name}: {remote} acknowledged {packet.Sequence}");
                return;
            }

            switch (packet.Type)
            {
                case PrudpType.Syn:
                    // Each SYN creates a fresh connection, replacing any earlier one at this
                    // endpoint together with its sequence, key and fragment state.
                    connection = new PrudpConnection
                    {
                        Remote = remote,
                        ServerPort = packet.Destination,
                        ClientPort = packet.Source,
                        ServerSignature = (uint)_random.Next(1, int.MaxValue),
                    };
                    _connections[key] = connection;
                    // The SYN/ACK echoes the client's session ID, signature and sequence and
                    // carries the server's random signature, a value from 1 to int.MaxValue - 1
                    // and so never zero.
                    Send(connection, new PrudpPacket
                    {
                        Type = PrudpType.Syn,
                        Flags = PrudpFlags.Ack,
                        SessionId = packet.SessionId,
                        Signature = packet.Signature,
                        Sequence = packet.Sequence,
                        ConnectionSignature = connection.ServerSignature,
                    });
                    break;

                case PrudpType.Connect:
                    // A CONNECT needs the state a SYN created; without it, nothing is sent back.
                    if (connection == null)
                    {
                        Log.Warning($"{_name}: {remote}: CONNECT without SYN");
                        return;
                    }
                    // Only logged: the client should echo the signature of our SYN/ACK.
                    if (packet.Signature != connection.ServerSignature)
                        Log.Warning($"{_name}: {remote}: CONNECT carries signature 0x{packet.Signature:x8}, our SYN/ACK sent 0x{connection.ServerSignature:x8}");
                    // Stamped as the signature on every later packet sent to this client.
                    connection.ClientSignature = packet.ConnectionSignature;
                    // A session ID from 1 to 255, stamped on every packet the server sends from
                    // now on.
                    connection.ServerSessionId = (byte)_random.Next(1, 256);
                    // The CONNECT sets whether our packets carry HasSize; later DATA packets can
                    // turn it on but never off.
                    connection.UseHasSize = (packet.Flags & PrudpFlags.HasSize) != 0;
                    // The payload, when the title's connect handler knows how to answer it.
                    byte[] connectReply = null;
                    if (packet.Payload.Length > 0)
                    {
                        Log.Info($"{_name}: {remote}: CONNECT payload ({packet.Payload.Length} bytes){Hex.Dump(packet.Payload)}");
                        // RetirePreviousConnections needs Pid and SessionKey on the connection, so
                        // it retires nothing unless the connect handler set them and also returned
                        // an answer.
                        connectReply = Connect(connection, packet.Payload);
                        if (connectReply != null)
                            RetirePreviousConnections(connection);
                    }
                    // The reply acknowledges the CONNECT by its sequence and is sent even when no
                    // handler answered, with an empty payload then.
                    Send(connection, new PrudpPacket
                    {
                        Type = PrudpType.Connect,
                        Flags = PrudpFlags.Ack | (connection.UseHasSize ? PrudpFlags.HasSize : PrudpFlags.None),
                        SessionId = connection.ServerSessionId,
                        Signature = connection.ClientSignature,
                        Sequence = packet.Sequence,
                        Payload = connectReply ?? new byte[0],
                    });
                    Log.Info($"{_name}: {remote}: connected (client signature 0x{connection.ClientSignature:x8})");
                    break;

                case PrudpType.Data:
                    if (connection == null)
                    {
                        Log.Warning($"{_name}: {remote}: DATA without a connection");
                        return;
                    }
                    // A packet without a payload says nothing about the client's layout.
                    if (packet.Payload.Length > 0)
                        connection.UseHasSize |= (packet.Flags & PrudpFlags.HasSize) != 0;
                    // Acknowledged before the duplicate check, so a retransmission whose first
                    // acknowledgement was lost is acknowledged again.
                    if ((packet.Flags & PrudpFlags.NeedAck) != 0)
                        Acknowledge(connection, packet);
                    // Only the last half of the 16-bit range counts as handled, so the
                    // numbers can come round again.
                    connection.Received.Remove((ushort)(packet.Sequence + 0x8000));
                    if (!connection.Received.Add(packet.Sequence))
                    {
                        // Retransmission of something already handled: a lost
                        // acknowledgement, or an original that crossed the
                        // retransmission in flight.
                        Log.Debug($"{_name}: {remote}: repeated {packet.Sequence}, already handled");
                        return;
                    }
                    // Empty DATA packets are still acknowledged and recorded but never decrypted,
                    // so they don't advance the RC4 stream.
                    if (packet.Payload.Length > 0)
                        Receive(connection, packet);
                    break;

                case PrudpType.Ping:
                    // Keep-alive, acknowledged when requested.
                    if (connection != null && (packet.Flags & PrudpFlags.NeedAck) != 0)
                        Acknowledge(connection, packet);
                    break;

                case PrudpType.Disconnect:
                    if (connection != null)
                    {
                        // Acknowledged before removal, because Acknowledge needs the connection's
                        // ports, session ID and signature; the connection's unacknowledged packets
                        // go with it and are no longer resent.
                        Acknowledge(connection, packet);
                        _connections.Remove(key);
                        Log.Info($"{_name}: {remote}: disconnected");
                    }
                    break;

                default:
                    Log.Warning($"{_name}: {remote}: packet type {packet.Type} not handled");
                    break;
            }
        }

        // The last byte is taken as the low byte of the access key's byte sum
        // plus every preceding byte; mismatches are only logged, traffic is
        // never dropped over them.
        private void CheckChecksum(byte[] data, IPEndPoint remote)
        {
            // Only one-byte checksums are checked; with other sizes nothing is learned, so
            // _accessKeySum stays as configured or null.
            if (_format.ChecksumSize != 1)
            {
                if (!_warnedChecksumSize)
                {
                    _warnedChecksumSize = true;
                    Log.Warning($"{_name}: 4-byte checksums: not checked, and the server's packets will carry wrong ones");
                }
                return;
            }

            // If Checksum8 over the preceding bytes gives 0x34 and the last byte is 0x50, the key
            // sum is 0x1C; if it gives 0x60, the subtraction goes negative and the mask yields
            // 0xF0.
            var sum = PrudpPacket.Checksum8(data, data.Length - 1, 0);
            var keySum = (data[data.Length - 1] - sum) & 0xff;
            if (!_accessKeySum.HasValue)
            {
                // The first checked packet fixes the sum for all later checks and for the
                // checksums Send writes.
                _accessKeySum = keySum;
                Log.Info($"{_name}: access key byte sum (mod 256) from the first packet: {keySum} (fixed with --key-sum {keySum} if later packets disagree)");
            }
            else if (keySum != _accessKeySum.Value)
            {
                Log.Warning($"{_name}: {remote}: checksum implies key sum {keySum}, not {_accessKeySum.Value}: the checksum algorithm or the header layout is not what the server assumes");
            }
        }

        /// <summary>
        /// Hands the payload of a CONNECT packet to <see cref="ConnectHandler"/>:
        /// first RC4-decrypted with the configured key and behind a compression
        /// type byte 0, else as it came. Returns the payload to send back with
        /// our CONNECT, or null.
        /// </summary>
        private byte[] Connect(PrudpConnection connection, byte[] payload)
        {
            // Without a handler, the CONNECT is answered with an empty payload.
            if (ConnectHandler == null)
                return null;

            // A fresh RC4 state each time: the key stream starts over both for decrypting the
            // request and for encrypting the reply.
            var rc4Key = System.Text.Encoding.ASCII.GetBytes(_options.Rc4Key);
            var decrypted = new Rc4(rc4Key).Process(payload);
            // The decrypted reading is tried first; a leading 0 is taken as the compression type
            // byte and stripped before the handler sees the payload.
            if (decrypted.Length > 1 && decrypted[0] == 0)
            {
                // If the handler returns null here, it is called again below with the undecrypted
                // bytes, so it may see one CONNECT twice.
                var answer = ConnectHandler(connection, Slice(decrypted, 1, -1));
                if (answer != null)
                {
                    Log.Info($"{_name}: {connection}: CONNECT payload: compression byte 0, RC4 \"{_options.Rc4Key}\"");
                    // Index 0 stays 0, the uncompressed type byte, so the reply takes the same
                    // form as the request.
                    var withType = new byte[answer.Length + 1];
                    answer.CopyTo(withType, 1);
                    return new Rc4(rc4Key).Process(withType);
                }
            }

            // The fallback hands over the bytes as they came and returns the handler's answer
            // unencrypted.
            var reply = ConnectHandler(connection, payload);
            if (reply != null)
                Log.Info($"{_name}: {connection}: CONNECT payload: plain");
            return reply;
        }

        /// <summary>
        /// Echoes the acknowledged packet's type, sequence and fragment ID with the Ack flag and no
        /// payload; it is sent once and never queued for resending.
        /// </summary>
        private void Acknowledge(PrudpConnection connection, PrudpPacket packet)
        {
            Send(connection, new PrudpPacket
            {
                Type = packet.Type,
                Flags = PrudpFlags.Ack | (connection.UseHasSize ? PrudpFlags.HasSize : PrudpFlags.None),
                SessionId = connection.ServerSessionId,
                Signature = connection.ClientSignature,
                Sequence = packet.Sequence,
                FragmentId = packet.FragmentId,
            });
        }

        /// <summary>
        /// Picks the key the payloads are encrypted with — the connection's
        /// session key, else the configured RC4 key — by whether the first
        /// DATA packet decrypts to an RMC request, and returns whether one
        /// matched. A first packet that is not the last fragment of its
        /// message can't be checked, so the first candidate is assumed.
        /// </summary>
        private bool ChooseKey(PrudpConnection connection, byte[] raw, bool lastFragment)
        {
            // The session key, when present, is tried before the configured key, so it wins
            // whenever both decrypt to a request.
            var candidates = new List<Tuple<string, byte[]>>();
            if (connection.SessionKey != null)
                candidates.Add(Tuple.Create("the session key", connection.SessionKey));
            candidates.Add(Tuple.Create($"\"{_options.Rc4Key}\"", System.Text.Encoding.ASCII.GetBytes(_options.Rc4Key)));

            System.Tuple<string, byte[]> key = null;
            foreach (var candidate in candidates)
            {
                // Each trial uses a fresh Rc4, leaving the connection's state untouched; with
                // lastFragment false the check is skipped and the first candidate is taken.
                if (lastFragment && Unpack(new Rc4(candidate.Item2).Process(raw), out _) == null)
                    continue;

                key = candidate;
                break;
            }
            // Both candidates failed: each decryption is logged and no key is set, so the next
            // DATA payload tries the choice again.
            if (key == null)
            {
                var tried = new StringBuilder();
                foreach (var candidate in candidates)
                    tried.Append($"{Environment.NewLine}    with {candidate.Item1}:{Hex.Dump(new Rc4(candidate.Item2).Process(raw))}");
                Log.Warning($"{_name}: {connection}: first DATA payload is not an RMC request with any known key{tried}");
                return false;
            }
            connection.Key = key.Item2;
            // Separate states for the two directions, each starting at the beginning of the key
            // stream.
            connection.Decrypt = new Rc4(key.Item2);
            connection.Encrypt = new Rc4(key.Item2);
            Log.Info($"{_name}: {connection}: payloads are encrypted with {key.Item1}{(lastFragment ? "" : " (assumed: first message is fragmented)")}");
            return true;
        }

        private void Receive(PrudpConnection connection, PrudpPacket packet)
        {
            var raw = packet.Payload;
            // FragmentId 0 marks a whole message or a final fragment, the only case ChooseKey can
            // check by parsing.
            if (connection.Key == null && !ChooseKey(connection, raw, packet.FragmentId == 0))
                return;

            // The key stream either continues across packets or restarts with
            // each one; both readings are tried.
            var continuous = connection.Decrypt.Clone().Process(raw);
            var perPacket = new Rc4(connection.Key).Process(raw);

            // Fragments of a multi-packet message are collected until the
            // final one (fragment id 0) arrives.
            if (packet.FragmentId != 0 || connection.Fragments.Length > 0)
            {
                // While the mode is still unknown (null), fragments use the continuing stream, and
                // this call advances it.
                var payload = connection.Rc4PerPacket == true
                    ? perPacket
                    : connection.Decrypt.Process(raw);
                // Each fragment carries its own compression type byte, which is stripped or
                // inflated before the bytes are appended.
                if (connection.PayloadVariant != null && connection.PayloadVariant.StartsWith("compression", StringComparison.Ordinal))
                {
                    payload = Decompress(payload);
                    if (payload == null)
                    {
                        Log.Warning($"{_name}: {connection}: fragment {packet.FragmentId} doesn't decompress; message dropped");
                        // Clearing the buffer ends collection, so the next packet starts a new
                        // message.
                        connection.Fragments.SetLength(0);
                        return;
                    }
                }
                connection.Fragments.Write(payload, 0, payload.Length);
                if (packet.FragmentId != 0)
                {
                    Log.Debug($"{_name}: {connection}: fragment {packet.FragmentId} ({raw.Length} bytes)");
                    return;
                }

                var message = connection.Fragments.ToArray();
                connection.Fragments.SetLength(0);
                // decompressed is true so that Dispatch parses the bytes as they are, without
                // looking for another type byte.
                Dispatch(connection, message, decompressed: true);
                return;
            }

            // For a single-packet message the continuous reading is preferred unless per-packet
            // mode is already known.
            var request = Unpack(continuous, out _);
            if (connection.Rc4PerPacket != true && request != null)
            {
                // Advances the real stream by this payload's length, matching the reading the
                // clone just produced.
                connection.Decrypt.Process(raw);
                // Only decided when the two readings differ.
                if (!connection.Rc4PerPacket.HasValue && !AreEqual(continuous, perPacket))
                {
                    connection.Rc4PerPacket = false;
                    Log.Info($"{_name}: {connection}: RC4 stream continues across packets");
                }
                Dispatch(connection, continuous);
                return;
            }
            // Tried when the continuous reading failed, unless the stream has already been found
            // to be continuous; this path never advances Decrypt.
            if (connection.Rc4PerPacket != false && Unpack(perPacket, out _) != null)
            {
                if (!connection.Rc4PerPacket.HasValue)
                {
                    connection.Rc4PerPacket = true;
                    Log.Info($"{_name}: {connection}: RC4 restarts with each packet");
                }
                Dispatch(connection, perPacket);
                return;
            }

            // Neither reading parsed, yet the continuous stream is still advanced, so its position
            // counts every non-empty DATA payload that gets here.
            connection.Decrypt.Process(raw);
            Log.Warning($"{_name}: {connection}: payload is not an RMC request with the connection's key (continuous or per packet, with or without a compression byte){Environment.NewLine}    continuous:{Hex.Dump(continuous)}{Environment.NewLine}    per packet:{Hex.Dump(perPacket)}");
        }

        /// <summary>
        /// Parses the decrypted message, records its payload form, routes responses to Notify's
        /// calls and requests to Handler, and answers every request with something, an error if
        /// needed.
        /// </summary>
        private void Dispatch(PrudpConnection connection, byte[] decrypted, bool decompressed = false)
        {
            // Reassembled fragments were already decompressed one by one.
            var variant = connection.PayloadVariant;
            // Only reassembled messages on a compressed connection skip Unpack; a single packet
            // still has its type byte, which Unpack handles.
            var request = decompressed && variant != null && variant.StartsWith("compression", StringComparison.Ordinal)
                ? RmcRequest.TryParse(decrypted)
                : Unpack(decrypted, out variant);
            if (request == null)
            {
                Log.Warning($"{_name}: {connection}: not an RMC request:{Hex.Dump(decrypted)}");
                return;
            }

            // The variant follows the latest message; it decides whether SendMessage adds a type
            // byte and whether Receive decompresses fragments.
            if (connection.PayloadVariant != variant)
            {
                connection.PayloadVariant = variant;
                Log.Info($"{_name}: {connection}: RMC payload: {variant}");
            }

            if (request.IsResponse)
            {
                // Remove both checks and consumes the call ID, so a second response with the same
                // ID is logged as unsolicited.
                if (connection.ServerCalls.Remove(request.CallId))
                {
                    Log.Info($"{_name}: {connection}: notification response, call {request.CallId}, error 0x{request.ResponseError:x8}");
                    return;
                }
                Log.Warning($"{_name}: {connection}: unsolicited RMC response, call {request.CallId}");
                return;
            }

            Log.Info($"{_name}: {connection}: RMC {request.Describe()}");
            var strings = Rmc.FindStrings(request.Parameters);
            if (strings.Count > 0)
                Log.Debug($"{_name}: {connection}:   strings: \"{string.Join("\", \"", strings)}\"");
            Log.Debug($"{_name}: {connection}:   parameters:{Hex.Dump(request.Parameters)}");

            byte[] response = null;
            try
            {
                // With no Handler set, the result is null and the request is answered as not
                // implemented.
                response = Handler?.Invoke(connection, request);
            }
            catch (Exception e) when (e is System.IO.InvalidDataException || e is System.IO.EndOfStreamException)
            {
                Log.Warning($"{_name}: {connection}: parameters not as expected: {e.Message}");
            }

            if (response == null)
            {
                Log.Warning($"{_name}: {connection}: {Rmc.ProtocolName(request.Protocol)}.{Rmc.MethodName(request.Protocol, request.Method)} not implemented; answered Core::NotImplemented");
                response = Rmc.Error(request.Protocol, request.CallId, Rmc.CoreNotImplemented);
            }

            // A 300 KiB answer exceeds the 200 KiB limit and is replaced by a small error, so an
            // answer never needs more than 256 fragments of 800 bytes, whose IDs 1 to 255 and 0
            // fit in a byte.
            if (response.Length > MaxMessage)
            {
                Log.Warning($"{_name}: {connection}: {Rmc.ProtocolName(request.Protocol)}.{Rmc.MethodName(request.Protocol, request.Method)} answer of {response.Length} bytes is larger than one message can be ({MaxMessage}); answered Core::Exception");
                response = Rmc.Error(request.Protocol, request.CallId, Rmc.CoreException);
            }

            SendMessage(connection, response);
        }

        /// <summary>
        /// Parses an RMC request as it is, behind a compression type byte 0,
        /// or zlib-compressed behind a non-zero type byte; names the form
        /// that matched in <paramref name="variant"/>.
        /// </summary>
        private static RmcRequest Unpack(byte[] payload, out string variant)
        {
            // The plain reading is tried first, so a payload that parses in more than one form
            // counts as plain.
            var request = RmcRequest.TryParse(payload);
            if (request != null)
            {
                variant = "plain";
                return request;
            }

            if (payload.Length > 1 && payload[0] == 0)
            {
                request = RmcRequest.TryParse(Slice(payload, 1, -1));
                if (request != null)
                {
                    variant = "compression byte 0, not compressed";
                    return request;
                }
            }

            // More than 3 bytes means the type byte, the two-byte zlib header and at least one
            // byte of deflate data.
            if (payload.Length > 3 && payload[0] != 0)
            {
                var inflated = Inflate(payload, 1);
                if (inflated != null)
                {
                    request = RmcRequest.TryParse(inflated);
                    if (request != null)
                    {
                        // The type byte's value is kept only in the variant text; SendMessage
                        // checks just the prefix and always writes 0.
                        variant = $"compression byte {payload[0]}, zlib";
                        return request;
                    }
                }
            }

            variant = null;
            return null;
        }

        /// <summary>
        /// A type byte (0 uncompressed) followed by the data or a zlib stream.
        /// </summary>
        private static byte[] Decompress(byte[] payload)
        {
            // An empty payload fails, while a payload holding only the type byte 0 gives an empty
            // array.
            if (payload.Length < 1)
                return null;
            if (payload[0] == 0)
                return Slice(payload, 1, -1);
            // Three bytes with a non-zero type byte hold only the type and the header, so the
            // result is null.
            return payload.Length > 3 ? Inflate(payload, 1) : null;
        }

        /// <summary>
        /// Inflates a zlib stream starting at <paramref name="offset"/>,
        /// skipping its two byte header; null if it isn't valid.
        /// </summary>
        private static byte[] Inflate(byte[] data, int offset)
        {
            try
            {
                // DeflateStream reads raw deflate data, so the two header bytes are skipped by
                // moving the start past them.
                using (var input = new System.IO.MemoryStream(data, offset + 2, data.Length - offset - 2))
                using (var inflate = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress))
                using (var output = new System.IO.MemoryStream())
                {
                    inflate.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch (System.IO.InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a message into packets of at most 800 payload bytes, each reliable, needing an
        /// acknowledgement and carrying the next sequence number, and stores their raw bytes for
        /// Resend.
        /// </summary>
        private void SendMessage(PrudpConnection connection, byte[] message)
        {
            // The compression type byte, the counterpart of what Receive strips.
            bool compress = connection.PayloadVariant?.StartsWith("compression", StringComparison.Ordinal) == true;
            Log.Debug($"{_name}: {connection}: RMC answer:{Hex.Dump(message)}");
            // Ceiling division: 1700 bytes gives 3 fragments of 800, 800 and 100; an empty message
            // gives 0 fragments, and nothing is sent.
            int fragments = (message.Length + MaxFragmentPayload - 1) / MaxFragmentPayload;
            if (fragments > 1)
                Log.Info($"{_name}: {connection}: answer of {message.Length} bytes in {fragments} fragments");

            for (int i = 0; i < fragments; i++)
            {
                var chunk = Slice(message, i * MaxFragmentPayload, Math.Min(MaxFragmentPayload, message.Length - i * MaxFragmentPayload));
                if (compress)
                {
                    // Type byte 0 marks the chunk as uncompressed, so an 800-byte chunk becomes an
                    // 801-byte payload.
                    var withType = new byte[chunk.Length + 1];
                    chunk.CopyTo(withType, 1);
                    chunk = withType;
                }
                // Per-packet mode restarts the key stream for each chunk; otherwise the shared
                // Encrypt state continues, so chunks are encrypted in sending order, which the
                // lock keeps across callers.
                var encrypted = connection.Rc4PerPacket == true
                    ? new Rc4(connection.Key).Process(chunk)
                    : connection.Encrypt.Process(chunk);
                var packet = new PrudpPacket
                {
                    Type = PrudpType.Data,
                    Flags = PrudpFlags.Reliable | PrudpFlags.NeedAck | (connection.UseHasSize ? PrudpFlags.HasSize : PrudpFlags.None),
                    SessionId = connection.ServerSessionId,
                    Signature = connection.ClientSignature,
                    Sequence = connection.NextSequence++,
                    // The final packet is 0, the others count up from 1.
                    FragmentId = (byte)(i == fragments - 1 ? 0 : i + 1),
                    Payload = encrypted,
                };
                var raw = Send(connection, packet);
                // Keyed by sequence number; Handle's Ack branch removes the entry, and until then
                // Resend keeps retrying it.
                connection.Unacknowledged[packet.Sequence] = new PrudpConnection.Pending { Data = raw, Sent = DateTime.UtcNow, Tries = 1 };
            }
        }

        private byte[] Send(PrudpConnection connection, PrudpPacket packet)
        {
            // The checksum depends on the layout and the key sum; before the first packet sets
            // them, the default layout and 0 are used.
            packet.Source = connection.ServerPort;
            packet.Destination = connection.ClientPort;
            var raw = packet.Serialize(_format ?? PrudpFormat.Default, _accessKeySum ?? 0);
            // Only SendMessage stores the returned bytes, so SYN/ACKs, CONNECT replies and
            // acknowledgements are sent once and never retried.
            _socket.SendTo(raw, connection.Remote);
            Log.Debug($"{_name} > {connection} {packet}");
            Log.Debug($"{_name} > {connection} {raw.Length} bytes{Hex.Dump(raw)}");
            return raw;
        }

        // Packets not acknowledged within a second are sent again, up to
        // five tries in all; then they are given up.
        private void Resend()
        {
            lock (_lock)
            {
                // Iterates over a copy of the connections, and dead entries are collected so that
                // Unacknowledged isn't changed while it is being enumerated.
                foreach (var connection in new List<PrudpConnection>(_connections.Values))
                {
                    var dead = new List<ushort>();
                    foreach (var pair in connection.Unacknowledged)
                    {
                        var pending = pair.Value;
                        // A packet sent at 0 s and never acknowledged goes out again at about 1,
                        // 2, 3 and 4 s (tries 2 to 5) and is given up on the tick after 5 s.
                        if ((DateTime.UtcNow - pending.Sent).TotalMilliseconds < 1000)
                            continue;

                        if (pending.Tries >= 5)
                        {
                            dead.Add(pair.Key);
                            Log.Warning($"{_name}: {connection}: {pair.Key} not acknowledged after 5 tries; given up");
                            continue;
                        }

                        pending.Tries++;
                        pending.Sent = DateTime.UtcNow;
                        // The stored bytes go out unchanged, with the same sequence, checksum and
                        // encryption.
                        _socket.SendTo(pending.Data, connection.Remote);
                        Log.Debug($"{_name} > {connection} resent {pair.Key} (try {pending.Tries})");
                    }
                    foreach (var sequence in dead)
                        connection.Unacknowledged.Remove(sequence);
                }
            }
        }

        private void RetirePreviousConnections(PrudpConnection current)
        {
            // Has effect only after the connect handler has given the connection a PID and a
            // session key.
            if (current.Pid == 0 || current.SessionKey == null)
                return;

            // Older connections of the same PID are dropped for the new one.
            var stale = new List<string>();
            // Keys are collected first, since a dictionary can't be changed while it is being
            // enumerated.
            foreach (var other in _connections)
            {
                if (!ReferenceEquals(other.Value, current) && other.Value.Pid == current.Pid)
                    stale.Add(other.Key);
            }
            foreach (var key in stale)
            {
                // A removed connection loses its pending resends, and its endpoint needs a new SYN
                // before it can talk again.
                _connections.Remove(key);
                Log.Info($"{_name}: replaced old connection {key} for PID {current.Pid}");
            }
        }

        /// <summary>
        /// Compares byte by byte; arrays of different length are never equal.
        /// </summary>
        private static bool AreEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// A negative count means up to the end: Slice(data, 1, -1) on 10 bytes copies bytes 1 to
        /// 9.
        /// </summary>
        private static byte[] Slice(byte[] data, int offset, int count = -1)
        {
            if (count < 0)
                count = data.Length - offset;
            var result = new byte[count];
            Array.Copy(data, offset, result, 0, count);
            return result;
        }
    }
}
