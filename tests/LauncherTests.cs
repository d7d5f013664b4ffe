/*
 * Tests evraDex.Core against a temporary root folder. It covers nickname rules, the choice of a
 * LAN address and its broadcast address, player ids and the accounts found below Root/players,
 * update feeds served by a local HttpListener, and the rules for version strings and check times.
 * FixedRandom replaces Random wherever a test needs exact draws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using cyvovel.Services;
using cyvovel.Sync;
using evraDex.Core;
using Xunit;

namespace Tests
{
    /// <summary>evraDex.Core as a launcher calls it: nickname, LAN address, accounts and update check.</summary>
    public class LauncherTests : TempFolder
    {

        [Fact]
        public void NicknamesAreCheckedForLengthCharactersAndTheReservedName()
        {
            // Letters, digits, underscore, dot and hyphen pass. Too short, too long and null share
            // one message, spaces and non-ASCII letters get another, and the reserved name matches
            // in any case.
            Assert.Null(Nickname.Validate("Player_1.x-y"));
            Assert.Equal("2–20 characters", Nickname.Validate("a"));
            Assert.Equal("2–20 characters", Nickname.Validate(new string('a', 21)));
            Assert.Equal("2–20 characters", Nickname.Validate(null));
            Assert.StartsWith("Only A–Z", Nickname.Validate("two words"));
            Assert.StartsWith("Only A–Z", Nickname.Validate("café"));
            Assert.Equal("\"Tracking\" is reserved", Nickname.Validate("tRACKING"));
        }

        [Fact]
        public void TheBestAddressIsChosenByScoreThenRouteThenSpeed()
        {
            IPAddress route = IPAddress.Parse("192.168.1.20");
            var wired = new AddressCandidate(IPAddress.Parse("192.168.1.10"), true, false, 1000);
            var routed = new AddressCandidate(route, true, false, 100);
            var vpn = new AddressCandidate(IPAddress.Parse("10.8.0.2"), true, true, 10000);
            var loopback = new AddressCandidate(IPAddress.Parse("127.0.0.1"), true, false, 10000);
            var linkLocal = new AddressCandidate(IPAddress.Parse("169.254.3.4"), true, false, 10000);
            var plain = new AddressCandidate(IPAddress.Parse("192.168.2.10"), false, false, 10000);

            // When a route address is given, the candidate on it wins over a faster one. Without a
            // route, wired at 1000 beats routed at 100, and vpn at 10000 still loses to both, so
            // its flags outrank speed.
            Assert.Same(routed, LocalNetwork.PickBest(new[] { wired, routed, vpn }, route));
            Assert.Same(wired, LocalNetwork.PickBest(new[] { routed, wired, vpn }, null));
            Assert.Same(vpn, LocalNetwork.PickBest(new[] { vpn, plain, loopback }, null));
            // A list holding only loopback and link-local addresses yields null.
            Assert.Null(LocalNetwork.PickBest(new[] { loopback, linkLocal }, null));
            // A saved play network that matches a candidate's address wins even over a
            // higher-scoring candidate.
            Assert.Same(plain, LocalNetwork.Choose(new[] { wired, plain }, "192.168.2.10"));

            Assert.Equal(IPAddress.Parse("192.168.1.255"), LocalNetwork.DirectedBroadcast(route, IPAddress.Parse("255.255.255.0")));
            Assert.Equal(IPAddress.Parse("10.8.255.255"), new AddressCandidate(vpn.Address, true, true, 0, mask: IPAddress.Parse("255.255.0.0")).Broadcast);
            Assert.True(LocalNetwork.IsVirtualAdapter("Ethernet 2", "Hyper-V Virtual Ethernet Adapter"));
            Assert.True(LocalNetwork.IsVirtualAdapter("OpenVPN", ""));
            Assert.False(LocalNetwork.IsVirtualAdapter("eth0", "Intel Gigabit"));
        }

        [Fact]
        public void AccountsOnThisMachineAreListedByLastUseAndSummarized()
        {
            // FixedRandom hands out 0x12, 0x34, 0x56 and 0x78 in turn and the id comes out as
            // 0x12345678, so the draws fill the id from the highest byte down.
            Assert.Equal(0x12345678u, PlayerDataSync.NewPlayerId(new FixedRandom(0x12, 0x34, 0x56, 0x78)));
            var random = new Random(1);
            for (int i = 0; i < 1000; i++)
                Assert.True(Accounts.IsPlayerId(PlayerDataSync.NewPlayerId(random)));

            bool taken;
            uint fresh = PlayerDataSync.ChooseStartId(Root, random, out taken);
            Assert.False(taken);
            Assert.True(Accounts.IsPlayerId(fresh));

            var older = new PlayerDataSync(Root, 0x11111111);
            var newer = new PlayerDataSync(Root, 0x22222222);
            var stats = new PlayerStats(0x11111111);
            stats.Add(6, "", "xp", "host", 12345);
            Write(older.StatsFile, stats.ToJson(), new DateTime(2026, 1, 2));
            Write(older.NicknameFile, Encoding.UTF8.GetBytes("player1\n"), new DateTime(2026, 1, 2));
            Write(newer.UserFile, new byte[4], new DateTime(2026, 3, 4));
            // Of these extra folders, one name has a leading zero, one has two digits and one
            // holds no files; none of them appears in the list below.
            Write(Path.Combine(Root, "players", "0287454020", "user.bin"), new byte[4], DateTime.Now);
            Write(Path.Combine(Root, "players", "12", "user.bin"), new byte[4], DateTime.Now);
            Directory.CreateDirectory(Path.Combine(Root, "players", "858993459"));

            // Accounts are listed newest first by last write, and ChooseStartId then returns the
            // newest with taken set.
            Assert.Equal(new uint[] { 0x22222222, 0x11111111 }, PlayerDataSync.ListPlayerIds(Root));
            Assert.Equal(0x22222222u, PlayerDataSync.ChooseStartId(Root, random, out taken));
            Assert.True(taken);
            // XP shows with thousands separators, and the sync date matches the files' write time.
            Assert.Equal("player1  ·  12,345 XP  ·  synced 2 Jan 2026", older.Summarize().ToString());
            PlayerDataSync.Summary empty = new PlayerDataSync(Root, 0x33333333).Summarize();
            // An account with no files gives no nickname, zero XP and no sync date.
            Assert.Equal(new object[] { null, 0UL, null }, new object[] { empty.Nickname, empty.Xp, empty.LastSync });
            Assert.Throws<ArgumentException>(() => new PlayerDataSync(Root, 0x00123456));
        }

        [Fact]
        public void UpdateFeedsAreReadAndEveryFailureIsNoUpdate()
        {
            using (var feed = new HttpListener())
            {
                // Bodies depend on the path: /slow never answers, /missing answers 404, and any
                // other unknown path answers gone.
                string url = "http://127.0.0.1:21080/";
                feed.Prefixes.Add(url);
                feed.Start();
                Task.Run(() =>
                {
                    while (feed.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = feed.GetContext(); } catch (Exception) { return; }
                        string path = context.Request.Url.AbsolutePath;
                        if (path == "/slow") continue;
                        byte[] body = Encoding.UTF8.GetBytes(path == "/newer" ? "{\"schema\":1,\"latest\":{\"version\":\"v2.1\"}}"
                            : path == "/none" ? "{\"schema\":1}" : path == "/schema" ? "{\"schema\":2,\"latest\":{\"version\":\"3.0\"}}"
                            : path == "/large" ? "{\"schema\":1,\"pad\":\"" + new string(' ', 70000) + "\"}" : "gone");
                        context.Response.StatusCode = path == "/missing" ? 404 : 200;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                // Each fetch compares the feed with current version 2.0 under a two-second timeout
                // and blocks on Result.
                Func<string, UpdateFeed> fetch = path => UpdateCheck.FetchAsync(url + path, new Version(2, 0), TimeSpan.FromSeconds(2)).Result;
                Assert.Equal(new Version(2, 1), fetch("newer").Latest);
                // A valid feed without latest gives a feed whose Latest is null, while a wrong
                // schema, a 404, an oversize body or a timeout gives no feed at all.
                Assert.Null(fetch("none").Latest);
                Assert.Null(fetch("schema"));
                Assert.Null(fetch("missing"));
                Assert.Null(fetch("large"));
                Assert.Null(fetch("slow"));
                feed.Stop();
            }
        }

        [Fact]
        public void VersionsAndCheckTimesFollowTheirRules()
        {
            // Spaces are trimmed and one leading v is allowed. A single component, a suffix, a
            // doubled v, five components and an oversize component are refused.
            Assert.Equal(new Version(1, 2, 3), UpdateCheck.ParseVersion(" v1.2.3 "));
            foreach (string refused in new[] { null, "1", "1.2.3-beta", "vv1.2", "1.2.3.4.5", "1234567.0" })
                Assert.Null(UpdateCheck.ParseVersion(refused));
            Assert.True(UpdateCheck.IsNewer(new Version(1, 2, 1), new Version(1, 2)));
            Assert.False(UpdateCheck.IsNewer(new Version(1, 2), new Version(1, 2, 0, 0)));
            Assert.False(UpdateCheck.IsNewer(null, new Version(1, 0)));
            Assert.Null(UpdateCheck.Parse(Encoding.UTF8.GetBytes("{\"schema\":1,\"latest\":{\"version\":\"1.x\"}}")));

            var now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal("2026-12-15T12:00:00.0000000Z", UpdateCheck.FormatTime(now));
            // A check is due once a full day has passed, or when the stored time lies in the
            // future, is missing or cannot be read; 23 hours is not enough.
            Assert.False(UpdateCheck.IsDue(UpdateCheck.FormatTime(now.AddHours(-23)), now));
            Assert.True(UpdateCheck.IsDue(UpdateCheck.FormatTime(now.AddDays(-1)), now));
            Assert.True(UpdateCheck.IsDue(UpdateCheck.FormatTime(now.AddMinutes(1)), now));
            Assert.True(UpdateCheck.IsDue("yesterday", now));
            Assert.True(UpdateCheck.IsDue(null, now));
        }

        static void Write(string path, byte[] content, DateTime written)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            File.SetLastWriteTime(path, written);
        }

        /// <summary>Draws the given numbers in turn.</summary>
        sealed class FixedRandom : Random
        {
            readonly Queue<int> _values;
            public FixedRandom(params int[] values) { _values = new Queue<int>(values); }
            /// <summary>
            /// Only Next(min, max) is overridden. It ignores the bounds, and Dequeue throws once
            /// the queue is empty.
            /// </summary>
            public override int Next(int minValue, int maxValue) { return _values.Dequeue(); }
        }
    }
}
