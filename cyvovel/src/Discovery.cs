using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace cyvovel
{
    /// <summary>
    /// The host's side of LAN discovery: a datagram of the four bytes "BGF2" on UDP
    /// <see cref="Port"/>, broadcast or not, is answered to its sender with what the host gives.
    /// </summary>
    public sealed class Discovery
    {
        /// <summary>The UDP port the launchers ask on.</summary>
        public const int Port = 21008;

        private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly Func<byte[]> _answer;

        /// <param name="answer">the answer to a query: the roster and the host's label.</param>
        public Discovery(Func<byte[]> answer)
        {
            _answer = answer;
        }

        /// <summary>Listens on any address; throws when the port is taken.</summary>
        public void Start()
        {
            UdpBinding.Bind(_socket, null, Port, "LAN discovery");
            new Thread(Run) { IsBackground = true, Name = "LAN discovery" }.Start();
            Log.Info("LAN discovery on UDP " + _socket.LocalEndPoint);
        }

        public void Stop()
        {
            _socket.Close();
        }

        private void Run()
        {
            var buffer = new byte[16];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    int length = _socket.ReceiveFrom(buffer, ref remote);
                    if (length != 4 || Encoding.ASCII.GetString(buffer, 0, 4) != "BGF2")
                        continue;
                    _socket.SendTo(_answer(), remote);
                    Log.Debug("LAN discovery: answered " + remote);
                }
                catch (SocketException e)
                {
                    Log.Debug("LAN discovery: " + e.Message);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }
    }
}
