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
                    Assert.Contains(game.Pid + "\tplayer1", File.ReadAllText(Path.Combine(host.Host.DataDirectory, "players.txt")));
                }
            }
        }

        [Fact]
        public void ConnectWithAForgedTicketGetsNoSession()
        {
            using (var host = new TestHost())
            using (var game = new GameClient(new cyvovel.ServerOptions().SecureConnectionPort))
            {
                byte[] forged = new QuazalWriter().Buffer(new byte[36]).Buffer(new byte[28]).ToArray();
                Assert.Empty(game.Connect(forged, new byte[16]));
                Assert.Equal(0, host.Host.PlayerCount);
            }
        }
    }
}
