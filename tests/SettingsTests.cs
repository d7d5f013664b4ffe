/*
 * Saves and reloads LauncherSettings through LauncherSettingsStore in a temporary Root. It also
 * checks that missing, JSON null or truncated files load as defaults, and which host strings
 * HostCheck.TryParse accepts.
 */
using System;
using System.IO;
using System.Net;
using evraDex.Core;
using Xunit;

namespace Tests
{
    public class SettingsTests : TempFolder
    {

        [Fact]
        public void SavedSettingsLoadBack()
        {
            var store = new LauncherSettingsStore(Root);
            // UpdateCheck is set false so the load can show it returning as UpdateCheckEnabled
            // false, against the default of true checked in the next test.
            store.Save(new LauncherSettings { Nickname = "player1", Host = "127.0.0.1", PlayerId = 0x12345678, Diagnostics = true, UpdateCheck = false });
            LauncherSettings loaded = store.Load();
            Assert.Equal("player1", loaded.Nickname);
            Assert.Equal("127.0.0.1", loaded.Host);
            Assert.Equal(0x12345678u, loaded.PlayerId);
            Assert.True(loaded.Diagnostics);
            Assert.False(loaded.UpdateCheckEnabled);
            // GameDirectory was never set, so it must come back as an empty string, not null.
            Assert.Equal("", loaded.GameDirectory);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("null")]
        [InlineData("{\"nickname\": ")]
        public void MissingNullOrMalformedSettingsGiveDefaults(string content)
        {
            var store = new LauncherSettingsStore(Root);
            // The null case writes no file; the others write a JSON null literal or a cut-off
            // object.
            if (content != null)
            {
                Directory.CreateDirectory(Root);
                File.WriteAllText(store.Path, content);
            }
            LauncherSettings loaded = store.Load();
            Assert.Equal("", loaded.Nickname);
            Assert.Equal(0u, loaded.PlayerId);
            Assert.True(loaded.UpdateCheckEnabled);
        }

        [Fact]
        public void HostIsAnAddressWithAnOptionalPort()
        {
            IPAddress address;
            int port;
            Assert.True(HostCheck.TryParse("192.168.1.20", out address, out port));
            Assert.Equal(IPAddress.Parse("192.168.1.20"), address);
            // With no port given, the port comes back as 80.
            Assert.Equal(80, port);
            Assert.True(HostCheck.TryParse("127.0.0.1:8080", out address, out port));
            Assert.Equal(8080, port);
            // The refused inputs cover a host name, short or out-of-range addresses, ports 0,
            // 65536 and empty, leading whitespace, and IPv6. Each one is also the assertion
            // message, so a failure names it.
            foreach (string refused in new[] { null, "", "localhost", "10.0.0", "256.0.0.1", "10.0.0.1:0", "10.0.0.1:65536", "10.0.0.1:", " 10.0.0.1", "::1" })
                Assert.False(HostCheck.TryParse(refused, out address, out port), refused);
        }
    }
}
