using System.IO;
using System.Net;
using System.Net.Sockets;

namespace cyvovel
{
    /// <summary>
    /// Binds the UDP sockets of the servers.
    /// </summary>
    public static class UdpBinding
    {
        /// <summary>
        /// Binds the socket to the address and port, to any address when the address is null, and
        /// alone. A bind that fails throws an IOException naming the server, the address and the
        /// port.
        /// </summary>
        public static void Bind(Socket socket, IPAddress address, int port, string name)
        {
            IPEndPoint endPoint = new IPEndPoint(address ?? IPAddress.Any, port);
            try
            {
                // Mono lets sockets share a port by default; a port another socket holds is taken.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                socket.Bind(endPoint);
            }
            catch (SocketException e)
            {
                throw new IOException(name + ": cannot listen on UDP " + endPoint + ": " + e.Message, e);
            }
        }
    }
}
