/*
 * Tests LAN discovery by sending the four-byte BGF2 query from a UDP client to Discovery.Port on
 * loopback. The answer repeats the query bytes and then gives a player count, one record per
 * player with its pid and name, and finally the host's label. A second test shows that the host
 * still starts when that port is already taken.
 */
using System.Net;
using System.Net.Sockets;
using cyvovel;
using cyvovel.Quazal;
using Xunit;

namespace Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void QueryGetsTheLabelAndThePlayersOnline()
        {
            using (var host = new TestHost())
            using (var launcher = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                host.Host.Label = "Living room";
                Assert.True(host.Host.DiscoveryRunning);
                var answer = new QuazalReader(Ask(launcher));
                Assert.Equal("BGF2", System.Text.Encoding.ASCII.GetString(answer.Bytes(4)));
                Assert.Equal(0u, answer.U32());
                Assert.Equal("Living room", answer.String());

                using (var game = GameClient.Login("player1"))
                {
                    answer = new QuazalReader(Ask(launcher));
                    answer.Bytes(4);
                    Assert.Equal(1u, answer.U32());
                    Assert.Equal(game.Pid, answer.U32());
                    Assert.Equal("player1", answer.String());
                    // Two further U32 fields of the player record are skipped before the label.
                    answer.U32();
                    answer.U32();
                    Assert.Equal("Living room", answer.String());
                }
            }
        }

        [Fact]
        public void HostStartsWithoutDiscoveryWhenThePortIsTaken()
        {
            // Holding the port on every interface beforehand leaves the host unable to bind its
            // discovery socket.
            using (var holder = new UdpClient(new IPEndPoint(IPAddress.Any, Discovery.Port)))
            using (var host = new TestHost())
            {
                Assert.True(host.Host.IsRunning);
                Assert.False(host.Host.DiscoveryRunning);
            }
        }

        static byte[] Ask(UdpClient launcher)
        {
            // A five-second receive timeout makes a silent host fail the test rather than hang it.
            launcher.Client.ReceiveTimeout = 5000;
            launcher.Send(new byte[] { (byte)'B', (byte)'G', (byte)'F', (byte)'2' }, 4, new IPEndPoint(IPAddress.Loopback, Discovery.Port));
            IPEndPoint from = null;
            return launcher.Receive(ref from);
        }
    }
}
