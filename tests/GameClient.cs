using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using cyvovel;
using cyvovel.Quazal;
using cyvovel.Services;
using evraDex.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the game's part against the server on 127.0.0.1, with the server's own classes:
    /// SYN, CONNECT, RC4-encrypted DATA with acknowledgements, fragments and notifications.
    /// </summary>
    sealed class GameClient : IDisposable
    {
        static readonly ServerOptions Defaults = new ServerOptions();
        readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly IPEndPoint _server;
        readonly HashSet<ushort> _received = new HashSet<ushort>();
        readonly MemoryStream _fragments = new MemoryStream();
        readonly Queue<RmcRequest> _notifications = new Queue<RmcRequest>();
        Rc4 _send, _receive;
        uint _signature, _serverSignature;
        byte _sessionId = 0x5A;
        ushort _sequence = 1;
        uint _callId = 1;

        public uint Pid;
        public string Name;

        public GameClient(int port)
        {
            _server = new IPEndPoint(IPAddress.Loopback, port);
            _udp.Client.ReceiveTimeout = 12000;
        }

        /// <summary>A game logged in on the authentication server, connected to the secure one with its ticket and registered there.</summary>
        public static GameClient Login(string name)
        {
            byte[] ticketResponse;
            using (var authentication = new GameClient(Defaults.AuthenticationPort))
            {
                authentication.Connect(new byte[0], Encoding.ASCII.GetBytes(Defaults.Rc4Key));
                var login = new QuazalReader(authentication.Call(TicketGrantingService.Protocol, 1, new QuazalWriter().String(name).ToArray()));
                Assert.Equal(0x00010001u, login.U32());
                uint pid = login.U32();
                ticketResponse = login.Buffer();
                var client = new GameClient(Defaults.SecureConnectionPort) { Pid = pid, Name = name };
                byte[] data = Kerberos.Decrypt(Kerberos.DeriveKey(Accounts.DefaultPassword, pid,
                    Defaults.KeyIterationsBase, Defaults.KeyIterationsDivisor), ticketResponse);
                var ticket = new QuazalReader(data);
                byte[] sessionKey = ticket.Bytes(Defaults.SessionKeySize);
                Assert.Equal(Defaults.SecureServerPid, ticket.U32());
                byte[] request = Kerberos.Encrypt(sessionKey, new QuazalWriter().U32(pid).U32(7).U32(0x1234).ToArray());
                byte[] answer = client.Connect(new QuazalWriter().Buffer(ticket.Buffer()).Buffer(request).ToArray(), sessionKey);
                Assert.Equal(0x1235u, new QuazalReader(new QuazalReader(answer).Buffer()).U32());
                // A game registers its station URL first, as the game does right after connecting.
                var registered = new QuazalReader(client.Call(SecureConnectionService.Protocol, 1, new QuazalWriter().U32(1).String("prudp:/address=127.0.0.1;port=3074").ToArray()));
                Assert.Equal(new[] { 0x00010001u, 7u }, new[] { registered.U32(), registered.U32() });
                Assert.Equal("prudp:/address=127.0.0.1;port=3074;RVCID=7", registered.String());
                return client;
            }
        }

        /// <summary>Parameters of 32-bit numbers.</summary>
        public static byte[] U32s(params uint[] values)
        {
            var writer = new QuazalWriter();
            foreach (uint value in values) writer.U32(value);
            return writer.ToArray();
        }

        /// <summary>An Fc3OnlineData number field: its key flag, the comparison operator and the action (1 ADD).</summary>
        public static byte[] Field(string name, uint value, byte key = 0, byte action = 0, byte op = 1)
        {
            return new QuazalWriter().String(name).U8(1).U8(key).U8(op).U8(1).U8(action).U32(value).U64(0).U32(0).U16(0).U16(0).ToArray();
        }

        /// <summary>Fc3OnlineData Store: one row of fields in a table.</summary>
        public byte[] Store(uint table, params byte[][] fields)
        {
            var row = new QuazalWriter().U32(table).U32(1).U32((uint)fields.Length);
            foreach (byte[] field in fields) row.Bytes(field);
            return Call(OnlineDataService.Protocol, 2, row.String("id").U32(1).ToArray());
        }

        /// <summary>SYN and CONNECT; later DATA is encrypted with the key. Returns the payload of the server's CONNECT.</summary>
        public byte[] Connect(byte[] payload, byte[] key)
        {
            _signature = (uint)new Random().Next(1, int.MaxValue);
            Send(new PrudpPacket { Type = PrudpType.Syn, Flags = PrudpFlags.NeedAck, ConnectionSignature = _signature });
            _serverSignature = Receive(PrudpType.Syn).ConnectionSignature;
            Send(new PrudpPacket { Type = PrudpType.Connect, Flags = PrudpFlags.Reliable | PrudpFlags.NeedAck, Signature = _serverSignature, ConnectionSignature = _signature, Payload = payload });
            byte[] reply = Receive(PrudpType.Connect).Payload;
            _send = new Rc4(key);
            _receive = new Rc4(key);
            return reply;
        }

        /// <summary>Calls a method and returns the parameters of its successful answer.</summary>
        public byte[] Call(int protocol, uint method, byte[] parameters)
        {
            RmcRequest answer = CallRaw(protocol, method, parameters);
            Assert.True(answer.ResponseError == 0, Rmc.ProtocolName(protocol) + "." + Rmc.MethodName(protocol, method) + " answered error 0x" + answer.ResponseError.ToString("x8"));
            return answer.Parameters;
        }

        /// <summary>Calls a method and returns its answer, an error answer included.</summary>
        public RmcRequest CallRaw(int protocol, uint method, byte[] parameters)
        {
            uint callId = _callId++;
            SendData(Rmc.Request(protocol, callId, method, parameters));
            while (true)
            {
                RmcRequest message = NextMessage();
                if (message.IsResponse && message.CallId == callId)
                    return message;
                if (!message.IsResponse)
                    _notifications.Enqueue(message);
            }
        }

        /// <summary>The parameters of the next notification, waiting for it when none came yet.</summary>
        public byte[] Notification()
        {
            while (_notifications.Count == 0)
            {
                RmcRequest message = NextMessage();
                if (!message.IsResponse)
                    _notifications.Enqueue(message);
            }
            RmcRequest notification = _notifications.Dequeue();
            Assert.Equal(14, notification.Protocol);
            return notification.Parameters;
        }

        /// <summary>Sends empty DATA packets until the sequence numbers have gone round once, as a long game does; every 64th waits for its acknowledgement.</summary>
        public void GoRound()
        {
            for (int i = 1; i < 0x10000; i++)
            {
                Send(new PrudpPacket { Type = PrudpType.Data, Flags = i % 64 == 0 ? PrudpFlags.NeedAck : PrudpFlags.None, Signature = _serverSignature });
                IPEndPoint from = null;
                while (i % 64 == 0 && (PrudpPacket.Parse(_udp.Receive(ref from), PrudpFormat.Default).Flags & PrudpFlags.Ack) == 0) { }
            }
        }

        /// <summary>Sends the bytes as they are, as one datagram, and returns the answer.</summary>
        public byte[] Raw(byte[] datagram)
        {
            _udp.Send(datagram, datagram.Length, _server);
            IPEndPoint from = null;
            return _udp.Receive(ref from);
        }

        public void Dispose()
        {
            if (_send != null)
                Send(new PrudpPacket { Type = PrudpType.Disconnect, Flags = PrudpFlags.Reliable | PrudpFlags.NeedAck, Signature = _serverSignature });
            _udp.Close();
        }

        /// <summary>Sends a message in fragments of at most 800 bytes, numbered from 1 and the last 0, as a game does.</summary>
        void SendData(byte[] message)
        {
            for (int offset = 0, fragment = 1; offset < message.Length; offset += 800, fragment++)
            {
                byte[] chunk = message.Skip(offset).Take(800).ToArray();
                Send(new PrudpPacket
                {
                    Type = PrudpType.Data,
                    Flags = PrudpFlags.Reliable | PrudpFlags.NeedAck,
                    Signature = _serverSignature,
                    FragmentId = (byte)(offset + 800 >= message.Length ? 0 : fragment),
                    Payload = _send.Process(chunk),
                });
            }
        }

        /// <summary>Sends a packet with the next sequence number, or with the given one for an acknowledgement.</summary>
        void Send(PrudpPacket packet, ushort? sequence = null)
        {
            packet.Source = 0x3F;
            packet.Destination = 0x31;
            packet.SessionId = _sessionId;
            packet.Sequence = sequence ?? _sequence++;
            byte[] raw = packet.Serialize(PrudpFormat.Default, 0);
            _udp.Send(raw, raw.Length, _server);
        }

        /// <summary>The next whole RMC message of the server, every DATA packet acknowledged.</summary>
        RmcRequest NextMessage()
        {
            while (true)
            {
                PrudpPacket packet = Receive(PrudpType.Data);
                if (packet.Payload.Length == 0)
                    continue;
                Send(new PrudpPacket { Type = PrudpType.Data, Flags = PrudpFlags.Ack, Signature = _serverSignature, FragmentId = packet.FragmentId }, packet.Sequence);
                if (!_received.Add(packet.Sequence))
                    continue;
                byte[] payload = _receive.Process(packet.Payload);
                _fragments.Write(payload, 0, payload.Length);
                if (packet.FragmentId != 0)
                    continue;
                RmcRequest message = RmcRequest.TryParse(_fragments.ToArray());
                _fragments.SetLength(0);
                Assert.NotNull(message);
                return message;
            }
        }

        /// <summary>The next packet of the type that is no acknowledgement of ours.</summary>
        PrudpPacket Receive(PrudpType type)
        {
            while (true)
            {
                IPEndPoint from = null;
                PrudpPacket packet = PrudpPacket.Parse(_udp.Receive(ref from), PrudpFormat.Default);
                if (packet.Type == type && (type != PrudpType.Data || (packet.Flags & PrudpFlags.Ack) == 0))
                    return packet;
            }
        }
    }

    /// <summary>A LanHost started on 127.0.0.1 in a folder of its own, as a launcher starts it.</summary>
    sealed class TestHost : IDisposable
    {
        public readonly string Root;
        public readonly LanHost Host;

        public static string NewRoot()
        {
            return Path.Combine(Path.GetTempPath(), "bgfc3-test-" + Guid.NewGuid().ToString("N"));
        }

        public TestHost(bool diagnostics = false, string root = null)
        {
            Root = root ?? NewRoot();
            Host = new LanHost(Path.Combine(Root, "server"));
            Host.Start(IPAddress.Loopback, diagnostics);
        }

        public void Dispose()
        {
            Host.Stop();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>A folder of the test's own below the temporary folder, removed after it.</summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string Root = TestHost.NewRoot();

        public void Dispose()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
