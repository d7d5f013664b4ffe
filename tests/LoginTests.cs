/*
 * Tests the game's login path against a running TestHost. It covers a full login followed by a
 * localization call, the ticket-granting methods called one by one on the authentication port, and
 * a secure connect with a forged ticket.
 */
using System.IO;
using cyvovel.Quazal;
using cyvovel.Services;
using Xunit;

namespace Tests
{
    public class LoginTests
    {
        [Fact]
        public void GameLogsInConnectsWithItsTicketAndGetsItsLocale()
        {
            using (var host = new TestHost())
            {
                using (var game = GameClient.Login("player1"))
                {
                    Assert.Equal("en-US", new QuazalReader(game.Call(LocalizationService.Protocol, 1, new byte[0])).String());
                    Assert.Equal(1, host.Host.PlayerCount);
                    // The login is also recorded in players.txt as the pid, a tab and the
                    // nickname.
                    Assert.Contains(game.Pid + "\tplayer1", File.ReadAllText(Path.Combine(host.Host.DataDirectory, "players.txt")));
                    // Past 65536 packets the sequence numbers come round again, and the calls are still answered.
                    game.GoRound();
                    Assert.Equal("en-US", new QuazalReader(game.Call(LocalizationService.Protocol, 1, new byte[0])).String());
                }
            }
        }

        [Fact]
        public void TicketGrantingAnswersTicketsPidsAndNames()
        {
            var options = new cyvovel.ServerOptions();
            using (new TestHost())
            using (var game = new GameClient(options.AuthenticationPort))
            {
                // Connects to the authentication port with an empty ticket and the configured RC4
                // key as bytes.
                game.Connect(new byte[0], System.Text.Encoding.ASCII.GetBytes(options.Rc4Key));
                // Method 2 answers a U32, the pid, a buffer and the secure server's station URL.
                var login = new QuazalReader(game.Call(TicketGrantingService.Protocol, 2, new QuazalWriter().String("player1").ToArray()));
                login.U32();
                uint pid = login.U32();
                login.Buffer();
                Assert.Equal("prudps:/address=127.0.0.1;port=21006;CID=1;PID=2;sid=1;stream=3;type=2", login.String());
                var ticket = new QuazalReader(game.Call(TicketGrantingService.Protocol, 3, GameClient.U32s(pid, options.SecureServerPid)));
                Assert.Equal(0x00010001u, ticket.U32());
                // The ticket decrypts with the key derived from the default password, the pid and
                // the options' iteration base and divisor.
                Assert.NotNull(Kerberos.Decrypt(Kerberos.DeriveKey(Accounts.DefaultPassword, pid, options.KeyIterationsBase, options.KeyIterationsDivisor), ticket.Buffer()));
                // Method 4 maps a name to its pid and method 5 maps a pid back to its name; a
                // ticket asked for the unknown pid 99 comes back with CoreNotImplemented.
                Assert.Equal(GameClient.U32s(pid), game.Call(TicketGrantingService.Protocol, 4, new QuazalWriter().String("player1").ToArray()));
                Assert.Equal("player1", new QuazalReader(game.Call(TicketGrantingService.Protocol, 5, GameClient.U32s(pid))).String());
                Assert.Equal(Rmc.CoreNotImplemented, game.CallRaw(TicketGrantingService.Protocol, 3, GameClient.U32s(99, 2)).ResponseError);
            }
        }

        [Fact]
        public void ConnectWithAForgedTicketGetsNoSession()
        {
            using (var host = new TestHost())
            using (var game = new GameClient(new cyvovel.ServerOptions().SecureConnectionPort))
            {
                // The forged ticket is two zero-filled buffers of 36 and 28 bytes; the connect
                // gets an empty answer and no player is counted.
                byte[] forged = new QuazalWriter().Buffer(new byte[36]).Buffer(new byte[28]).ToArray();
                Assert.Empty(game.Connect(forged, new byte[16]));
                Assert.Equal(0, host.Host.PlayerCount);
            }
        }
    }
}
