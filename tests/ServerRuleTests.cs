/*
 * Unit tests that call the server's parts directly: packet and RMC framing, Kerberos sealing,
 * accounts, statistics merging, playlists, station URLs, host ids, news, online data, user
 * storage, sync routes, leaderboards, friend events and hex dumps. Each fact builds its input in
 * memory or in files under Root. It asserts the good result and also that bad input is refused,
 * either with a null or with an exception. Persistence is checked by creating a second instance
 * over the same folder and reading back what the first one wrote. The static helpers at the end
 * wrap online-data calls, so facts can pass a list of conditions and get back a row count or an xp
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using cyvovel;
using cyvovel.Quazal;
using cyvovel.Services;
using cyvovel.Sync;
using evraDex.Core;
using Xunit;

namespace Tests
{
    /// <summary>The rules and error paths that the server's jobs rest on.</summary>
    public class ServerRuleTests : TempFolder
    {

        /// <summary>
        /// One packet with every header field set is serialized and parsed in each accepted header
        /// layout. The checksum byte stored in the output must equal Checksum8 over every byte
        /// before the checksum field, using the same 0x10 value that was passed to Serialize.
        /// </summary>
        [Fact]
        public void PacketsRoundTripInEveryHeaderLayoutAndBadOnesAreRefused()
        {
            // Every field gets a distinct non-zero value, so a field written to the wrong place
            // cannot go unnoticed. Sequence 513 is 0x0201, so both of its bytes are non-zero.
            var packet = new PrudpPacket { Source = 0x3F, Destination = 0x31, Type = PrudpType.Data, Flags = PrudpFlags.Reliable | PrudpFlags.NeedAck | PrudpFlags.HasSize, SessionId = 9, Signature = 0x01020304, Sequence = 513, FragmentId = 2, Payload = new byte[] { 1, 2, 3 } };
            // These are the four SYN lengths FromSynLength accepts; 17 is shown to be refused
            // below.
            foreach (int synLength in new[] { 15, 16, 18, 19 })
            {
                PrudpFormat format = PrudpFormat.FromSynLength(synLength);
                byte[] raw = packet.Serialize(format, 0x10);
                PrudpPacket parsed = PrudpPacket.Parse(raw, format);
                Assert.Equal(new object[] { packet.Type, packet.Flags, packet.Signature, packet.Sequence, packet.FragmentId }, new object[] { parsed.Type, parsed.Flags, parsed.Signature, parsed.Sequence, parsed.FragmentId });
                Assert.Equal(packet.Payload, parsed.Payload);
                // The stored checksum is compared as a single byte. raw.Length - ChecksumSize
                // marks where the checksum starts in this layout.
                Assert.Equal(PrudpPacket.Checksum8(raw, raw.Length - format.ChecksumSize, 0x10), (byte)parsed.Checksum);
            }
            Assert.Null(PrudpFormat.FromSynLength(17));
            // The checksum arithmetic is pinned with a fixed case: 0x16 is the 0x10 value plus 6,
            // the sum of the bytes 1, 2 and 3.
            Assert.Equal(0x16, PrudpPacket.Checksum8(new byte[] { 1, 0, 0, 0, 2, 3 }, 6, 0x10));

            byte[] wrongSize = packet.Serialize(PrudpFormat.Default, 0);
            // Raising byte 12 by one must make Parse throw InvalidDataException instead of
            // returning a packet.
            wrongSize[12]++;
            Assert.Throws<InvalidDataException>(() => PrudpPacket.Parse(wrongSize, PrudpFormat.Default));
            // Any exception is accepted here. The fact only demands that this eight-byte input
            // never parses into a packet.
            Assert.ThrowsAny<Exception>(() => PrudpPacket.Parse(new byte[] { 0x3F, 0x31, 0x02, 0, 1, 2, 3, 4 }, PrudpFormat.Default));
        }

        /// <summary>
        /// Request, Success and Error messages parse back through RmcRequest.TryParse. Altered
        /// bytes make TryParse return null rather than throw.
        /// </summary>
        [Fact]
        public void RmcMessagesRoundTripAndMalformedOnesAreRefused()
        {
            // The assertion fixes the argument order of Rmc.Request as protocol 200, call id 5,
            // method 3.
            RmcRequest call = RmcRequest.TryParse(Rmc.Request(200, 5, 3, new byte[] { 9 }));
            Assert.Equal(new object[] { 200, 5u, 3u, false }, new object[] { call.Protocol, call.CallId, call.Method, call.IsResponse });
            // A success reply carries the method as well and reads back with IsResponse true and
            // ResponseError 0.
            RmcRequest success = RmcRequest.TryParse(Rmc.Success(42, 6, 21, new byte[] { 7, 8 }));
            Assert.Equal(new object[] { 42, 6u, 21u, true, 0u }, new object[] { success.Protocol, success.CallId, success.Method, success.IsResponse, success.ResponseError });
            Assert.Equal(new byte[] { 7, 8 }, success.Parameters);
            // An error reply needs only the protocol, the call id and the error code.
            RmcRequest error = RmcRequest.TryParse(Rmc.Error(42, 6, Rmc.CoreNotImplemented));
            Assert.Equal(new object[] { 6u, Rmc.CoreNotImplemented }, new object[] { error.CallId, error.ResponseError });

            byte[] wrongSize = Rmc.Request(10, 1, 1, new byte[0]);
            // Raising byte 0 by one makes TryParse return null.
            wrongSize[0]++;
            Assert.Null(RmcRequest.TryParse(wrongSize));
            byte[] noReplyBit = Rmc.Success(42, 6, 21, new byte[0]);
            // A success message with bit 7 of byte 11 cleared is refused as well.
            noReplyBit[11] &= 0x7F;
            Assert.Null(RmcRequest.TryParse(noReplyBit));
            byte[] trailing = Rmc.Error(42, 6, 1).Concat(new byte[] { 0 }).ToArray();
            // Byte 0 is raised together with the one appended byte. The refusal therefore has to
            // come from the extra byte after the error code, not from the mismatch at byte 0
            // tested above.
            trailing[0]++;
            Assert.Null(RmcRequest.TryParse(trailing));
            // The leading 0xFF byte shows that FindStrings finds the Quazal string "abc" at an
            // offset other than 0.
            Assert.Equal(new List<string> { "abc" }, Rmc.FindStrings(new QuazalWriter().U8(0xFF).String("abc").ToArray()));
        }

        /// <summary>
        /// A sealed block opens only under the key that sealed it and only while unaltered. Decrypt
        /// reports every failure as null.
        /// </summary>
        [Fact]
        public void KerberosBlocksOpenOnlyWithTheirKeyAndUntouched()
        {
            byte[] key = Kerberos.DeriveKey("password", 1234, 2, 1024);
            byte[] sealedData = Kerberos.Encrypt(key, new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, Kerberos.Decrypt(key, sealedData));
            // Changing only the 1234 argument gives a key that cannot open the block.
            Assert.Null(Kerberos.Decrypt(Kerberos.DeriveKey("password", 1235, 2, 1024), sealedData));
            sealedData[0] ^= 1;
            Assert.Null(Kerberos.Decrypt(key, sealedData));
            // Fifteen zero bytes are refused as well.
            Assert.Null(Kerberos.Decrypt(key, new byte[15]));
            // The length prefix 5 0 0 0 is little-endian 5, but only one byte follows it, so
            // Buffer throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new QuazalReader(new byte[] { 5, 0, 0, 0, 1 }).Buffer());
        }

        /// <summary>
        /// The file uses one tab-separated pid and name per line. Only the first line survives: the
        /// line without a tab, the pid 12 and the second use of 4351 are all dropped.
        /// </summary>
        [Fact]
        public void AccountsAreKeptAndGeneratedPidsHaveNoZeroByteBelowTheTop()
        {
            string file = Path.Combine(Root, "players.txt");
            Directory.CreateDirectory(Root);
            File.WriteAllText(file, "4351\tolder\r\nbroken line\r\n12\tlow\r\n4351\ttwin\r\n");
            var accounts = new Accounts(file);
            bool created;
            // Lookup ignores case, since "OLDER" finds "older" without creating a new account.
            Assert.Equal(4351u, accounts.Get("OLDER", out created).Pid);
            Assert.False(created);
            Assert.Equal(new[] { "older" }, accounts.Players().Select(a => a.Name));
            Account fresh = accounts.Get("fresh", out created);
            Assert.True(created);
            // 0x1101 is the first value above 4351 (0x10FF) whose bytes below the top one are all
            // non-zero, because 0x1100 ends in a zero byte.
            Assert.Equal(0x1101u, fresh.Pid);
            // A new Accounts over the same file returns the same pid, which shows that Get wrote
            // the new account to the file.
            Assert.Equal(fresh.Pid, new Accounts(file).Get("fresh", out created).Pid);

            Assert.True(Accounts.HasPlatformId(0x1101));
            // 0x1001 << 8 is 0x100100, whose low byte is zero, so it fails.
            Assert.False(Accounts.HasPlatformId(0x1001 << 8));
            // 0x12003456 has a zero byte below the top one, and 0x80010101 has its top bit set;
            // both fail. 0x7F010101 passes.
            Assert.False(Accounts.IsPlayerId(0x12003456));
            Assert.False(Accounts.IsPlayerId(0x80010101));
            Assert.True(Accounts.IsPlayerId(0x7F010101));
        }

        /// <summary>
        /// Register takes a name, an id, a check for whether a pid is in a game, and a callback
        /// that receives old and new ids when data must move.
        /// </summary>
        [Fact]
        public void RegistrationMovesNamesAndIdsUnlessAGameHoldsThem()
        {
            string file = Path.Combine(Root, "players.txt");
            var accounts = new Accounts(file);
            bool created;
            uint generated = accounts.Get("player1", out created).Pid;
            var moved = new List<uint>();
            Action<uint, uint> migrate = (from, to) => { moved.Add(from); moved.Add(to); };

            // The id is refused by the same rule that fails IsPlayerId for 0x12003456 above.
            Assert.Equal(Accounts.RegisterResult.InvalidId, accounts.Register("player1", 0x12003456, pid => false, migrate));
            Assert.Equal(Accounts.RegisterResult.InvalidName, accounts.Register("TRACKING", 0x12345678, pid => false, migrate));
            // The check reports the generated pid as busy, so nothing is moved and the result is
            // PlayerConnected.
            Assert.Equal(Accounts.RegisterResult.PlayerConnected, accounts.Register("player1", 0x12345678, pid => pid == generated, migrate));
            Assert.Equal(Accounts.RegisterResult.Registered, accounts.Register("player1", 0x12345678, pid => false, migrate));
            // A successful registration calls migrate exactly once, from the generated pid to the
            // registered id.
            Assert.Equal(new[] { generated, 0x12345678u }, moved);
            // player1 now belongs to 0x12345678. While that id is reported busy, another id cannot
            // take the name.
            Assert.Equal(Accounts.RegisterResult.NameInUse, accounts.Register("player1", 0x11111111, pid => pid == 0x12345678, migrate));
            // Renaming an id that is already registered succeeds and is written to the file. The
            // move count stays at 2, so a rename migrates nothing.
            Assert.Equal(Accounts.RegisterResult.Registered, accounts.Register("renamed", 0x12345678, pid => false, migrate));
            Assert.Equal("renamed", new Accounts(file).Get(0x12345678).Name);
            Assert.Equal(2, moved.Count);
        }

        [Fact]
        public void StatisticsMergeKeepsEachHostsLargestShareAndTheNewestValues()
        {
            var a = new PlayerStats(0x12345678);
            a.Add(6, "", "xp", "hostA", 70);
            a.Add(6, "", "xp", "hostB", 5);
            a.Set(2, "", "hostA", new List<StatField> { new StatField { Name = "level", Type = 1, Value = "3" } });
            // b starts as a copy of a made through JSON, so both objects share a's history.
            PlayerStats b = PlayerStats.Parse(a.ToJson());
            b.Add(6, "", "xp", "hostB", 20);
            b.Set(2, "", "hostB", new List<StatField> { new StatField { Name = "level", Type = 1, Value = "4" } });
            b.AddMatch(new MatchEntry { Id = "m1", Time = 5 });

            PlayerStats merged = PlayerStats.Merge(a, b);
            Assert.Equal(95UL, merged.Total(6, "", "xp"));
            // The level written later in b ("4") wins over a's "3".
            Assert.Equal("4", merged.Get(2, "").Fields.Single().Value);
            // Merging again with a changes nothing, and merging in the other order gives the same
            // canonical form.
            Assert.Equal(merged.Canonical(), PlayerStats.Merge(merged, a).Canonical());
            Assert.Equal(merged.Canonical(), PlayerStats.Merge(b, a).Canonical());

            Assert.Throws<ArgumentException>(() => PlayerStats.Merge(a, new PlayerStats(0x11111111)));
            // 305419896 is 0x12345678, the same player, yet a document that carries only playerId
            // is still refused.
            Assert.Throws<ArgumentException>(() => PlayerStats.Merge(a, PlayerStats.Parse(System.Text.Encoding.UTF8.GetBytes("{\"playerId\":305419896}"))));
            // An empty host name is refused.
            Assert.Throws<ArgumentException>(() => a.Add(6, "", "xp", "", 1));
            // b already holds m1. The loop adds MaxMatches + 5 entries with times 10 through
            // MaxMatches + 14.
            for (ulong time = 0; time < PlayerStats.MaxMatches + 5; time++)
                b.AddMatch(new MatchEntry { Id = "n" + time, Time = time + 10 });
            Assert.Equal(PlayerStats.MaxMatches, b.Matches.Count);
            // The list is capped at MaxMatches, and its first entry is the newest one: (MaxMatches
            // + 4) + 10.
            Assert.Equal(PlayerStats.MaxMatches + 14UL, b.Matches[0].Time);
        }

        /// <summary>
        /// A sessionType of -1 is accepted. Each of the following is refused: a missing
        /// sessionType, an unknown attribute, maxPlayersInRound 13, a Coop gamemode, an empty map
        /// list, and two playlists with the same id.
        /// </summary>
        [Fact]
        public void InvalidPlaylistsAreRefusedAndStopTheStart()
        {
            const string Map = "<mapCycle><maps><map name=\"Map A\" gamemode=\"FCXDomination\"><id idHigh=\"1\" idLow=\"2\" idType=\"3\"/></map></maps></mapCycle>";
            Assert.Equal(1, new PlaylistCatalog(new[] { "<CPlaylist id=\"5\" sessionType=\"-1\">" + Map + "</CPlaylist>" }).Count);
            foreach (string invalid in new[] {
                "<CPlaylist id=\"5\">" + Map + "</CPlaylist>",
                "<CPlaylist id=\"5\" sessionType=\"1\" colour=\"red\">" + Map + "</CPlaylist>",
                "<CPlaylist id=\"5\" sessionType=\"1\" maxPlayersInRound=\"13\">" + Map + "</CPlaylist>",
                "<CPlaylist id=\"5\" sessionType=\"1\">" + Map.Replace("FCXDomination", "Coop") + "</CPlaylist>",
                "<CPlaylist id=\"5\" sessionType=\"1\"><mapCycle><maps/></mapCycle></CPlaylist>" })
                Assert.Throws<ArgumentException>(() => new PlaylistCatalog(new[] { invalid }));
            Assert.Throws<ArgumentException>(() => new PlaylistCatalog(new[] { "<CPlaylist id=\"5\" sessionType=\"1\">" + Map + "</CPlaylist>", "<CPlaylist id=\"5\" sessionType=\"2\">" + Map + "</CPlaylist>" }));

            var host = new LanHost(Path.Combine(Root, "server"));
            Directory.CreateDirectory(host.PlaylistDirectory);
            File.WriteAllText(Path.Combine(host.PlaylistDirectory, "bad.xml"), "<CPlaylist/>");
            // A bad playlist file makes Start throw with the file's name in the message and leaves
            // the host stopped.
            Assert.Contains("bad.xml", Assert.Throws<ArgumentException>(() => host.Start(IPAddress.Loopback)).Message);
            Assert.False(host.IsRunning);
        }

        [Fact]
        public void StationUrlsGetTheirAddressAndLocalVariant()
        {
            // Only the value of address is replaced. A URL without address comes back unchanged.
            Assert.Equal("prudp:/address=10.0.0.2;port=1", GameSessionService.ReplaceAddress("prudp:/address=192.168.0.9;port=1", "10.0.0.2"));
            Assert.Equal("prudp:/port=1", GameSessionService.ReplaceAddress("prudp:/port=1", "10.0.0.2"));
            // LocalUrl turns type=3 into type=0 and keeps the other parameters. It gives null for
            // type=1 and for text that is not a URL.
            Assert.Equal("prudps:/address=a;type=0;sid=3", GameSessionService.LocalUrl("prudps:/address=a;type=3;sid=3"));
            Assert.Null(GameSessionService.LocalUrl("prudps:/address=a;type=1"));
            Assert.Null(GameSessionService.LocalUrl("no url"));
        }

        [Fact]
        public void HostIdIsKeptAndAnInvalidOneReplaced()
        {
            // The first Load creates an id and later loads return the same one. A file holding
            // "ABC" is replaced by a new id.
            string id = HostId.Load(Root);
            Assert.True(HostId.IsValid(id));
            Assert.Equal(id, HostId.Load(Root));
            File.WriteAllText(Path.Combine(Root, HostId.FileName), "ABC");
            Assert.NotEqual(id, HostId.Load(Root));
            // The upper-case form of a valid id is not valid.
            Assert.False(HostId.IsValid(id.ToUpperInvariant()));
        }

        [Fact]
        public void NewsTextsAreCutAtTheByteLimitAndDatesPacked()
        {
            // The emoji takes four bytes in UTF-8 and two chars in a .NET string. With it the text
            // goes over MaxTextBytes, and Fit drops it whole rather than keeping half of it.
            string text = new string('a', NewsService.MaxTextBytes - 1) + "\U0001F600";
            Assert.Equal(NewsService.MaxTextBytes - 1, NewsService.Fit(text).Length);
            Assert.Equal("abc", NewsService.Fit("abc"));
            // Fields are packed from the low bits: second, minute << 6, hour << 12, day << 17,
            // month << 22 and year << 26. Here 2020-01-02 03:04:05 becomes 5, 4, 3, 2, 1 and 2020
            // at those shifts.
            Assert.Equal(5UL | 4UL << 6 | 3UL << 12 | 2UL << 17 | 1UL << 22 | 2020UL << 26, NewsService.DateTimeValue(new DateTime(2020, 1, 2, 3, 4, 5)));
        }

        [Fact]
        public void OnlineDataConditionsAndRefusals()
        {
            // Three rows are stored in table 9, keyed by match_id 1, 2 and 3, with kills 10, 20
            // and 30. Each Fetch below returns the number of rows its conditions match.
            var data = new OnlineDataService(Path.Combine(Root, "onlinedata"));
            var game = new PrudpConnection { Remote = new IPEndPoint(IPAddress.Loopback, 5000), Pid = 0x1101 };
            foreach (uint match in new uint[] { 1, 2, 3 })
                Call(data, game, 2, new QuazalWriter().U32(9).U32(1).U32(2).Bytes(GameClient.Field("match_id", match, key: 1)).Bytes(GameClient.Field("kills", match * 10)).String("").U32(0).ToArray());
            Assert.Equal(2u, Fetch(data, game, GameClient.Field("kills", 10, op: 3)));
            Assert.Equal(1u, Fetch(data, game, GameClient.Field("kills", 20, op: 6), GameClient.Field("match_id", 1, op: 2)));
            Assert.Equal(0u, Fetch(data, game, GameClient.Field("kills", 10, op: 5), GameClient.Field("kills", 0, op: 4)));
            // This condition on match_id is written byte by byte rather than through
            // GameClient.Field, and it matches two of the three rows.
            byte[] list = new QuazalWriter().String("match_id").U8(7).U8(0).U8(7).U8(1).U8(0).U32(0).U64(0).U32(0).U16(0).U16(8).U32(1).U32(3).ToArray();
            Assert.Equal(2u, Fetch(data, game, list));

            // Condition op 7 is answered with CoreInvalidArgument.
            Assert.Equal(Rmc.CoreInvalidArgument, RmcRequest.TryParse(Call(data, game, 1, FetchParameters(GameClient.Field("kills", 1, op: 7)))).ResponseError);
            // A store carrying no fields is refused with CoreInvalidArgument as well.
            Assert.Equal(Rmc.CoreInvalidArgument, RmcRequest.TryParse(Call(data, game, 2, new QuazalWriter().U32(1).U32(0).String("").U32(0).ToArray())).ResponseError);
            // Method 4 with these parameters, and a three-byte parameter block, both give no reply
            // at all.
            Assert.Null(Call(data, game, 4, GameClient.U32s(1)));
            Assert.Null(Call(data, game, 1, new byte[3]));
            // A new service over the same folder still sees all three rows.
            Assert.Equal(3u, Fetch(new OnlineDataService(Path.Combine(Root, "onlinedata")), game));
        }

        /// <summary>
        /// A store with action 1 adds 100 xp for Player under host "hosta", and the merge adds host
        /// "hostb"'s 50. Storing again must add only the new 100, giving 250 in the table, in
        /// GetPlayerStats and in the player's JSON file.
        /// </summary>
        [Fact]
        public void StatisticsFromAnotherHostReachTheTablesAndLaterAddsCountOnce()
        {
            const uint Player = 0x12345678;
            var data = new OnlineDataService(Path.Combine(Root, "onlinedata")) { PlayersDirectory = Path.Combine(Root, "players"), HostId = "hosta" };
            var told = new List<uint>();
            data.Notify = (pid, notification) => { told.Add(BitConverter.ToUInt32(notification, 8)); return true; };
            var game = new PrudpConnection { Remote = new IPEndPoint(IPAddress.Loopback, 5000), Pid = Player };
            byte[] store = new QuazalWriter().U32(6).U32(1).U32(2).Bytes(GameClient.Field("client_id", Player, key: 1)).Bytes(GameClient.Field("xp", 100, action: 1)).String("").U32(0).ToArray();
            Call(data, game, 2, store);

            var incoming = new PlayerStats(Player);
            incoming.Add(6, "", "xp", "hostb", 50);
            Assert.Equal(150UL, data.MergePlayerStats(Player, incoming).Total(6, "", "xp"));
            Assert.Equal(150u, Xp(data, game));
            // One notification comes from the store and one from the merge.
            Assert.Equal(new uint[] { 6, 6 }, told);
            Call(data, game, 2, store);
            Assert.Equal(250u, Xp(data, game));
            Assert.Equal(250UL, data.GetPlayerStats(Player).Total(6, "", "xp"));
            Assert.Equal(250UL, PlayerStats.Read(Path.Combine(Root, "players", Player + ".json")).Total(6, "", "xp"));
            // A player with no stored statistics gets null.
            Assert.Null(data.GetPlayerStats(0x1101));
        }

        /// <summary>
        /// Fetches column "xp" from table 6. It skips the row count and the field count, four bytes
        /// each, and parses the first field.
        /// </summary>
        static uint Xp(OnlineDataService data, PrudpConnection game)
        {
            byte[] answer = RmcRequest.TryParse(Call(data, game, 1, new QuazalWriter().U32(6).U32(1).String("xp").U32(0).U32(0).String("").U32(0).ToArray())).Parameters;
            int position = 8;
            return OnlineDataService.Field.Parse(answer, ref position).Int32;
        }

        [Fact]
        public void UserBundlesReplaceAPlayersContentsAndKeepOthers()
        {
            // Player 0x1101 saves one content through method 5. Player 0x12345678's contents are
            // then replaced by importing a bundle.
            var storage = new UserStorageService(Path.Combine(Root, "userstorage"));
            var other = new PrudpConnection { Remote = new IPEndPoint(IPAddress.Loopback, 5000), Pid = 0x1101 };
            byte[] save = new QuazalWriter().U32(0).Buffer(new byte[] { 1 }).U32(3).U64(77).ToArray();
            storage.Handle(other, new RmcRequest { Protocol = UserStorageService.Protocol, Method = 5, Parameters = save });

            byte[] content = new QuazalWriter().U32(3).U64(77).U32(0).Buffer(new QuazalWriter().U32(0).ToArray()).Buffer(new byte[] { 2 }).ToArray();
            storage.ImportBundle(0x12345678, new QuazalWriter().U32(1).Buffer(content).ToArray());
            byte[] exported = storage.ExportBundle(0x12345678);
            // The bundle is a U32 count and then a length-prefixed entry whose first U32 is 3, so
            // the id sits at offset 12. The imported content gets the new id (0x12345678 << 32) +
            // 1.
            Assert.Equal(((ulong)0x12345678 << 32) + 1, BitConverter.ToUInt64(exported, 12));
            Assert.Equal(exported, new UserStorageService(Path.Combine(Root, "userstorage")).ExportBundle(0x12345678));
            // Another player's count stays at 1 after the import.
            Assert.Equal(1u, BitConverter.ToUInt32(storage.ExportBundle(0x1101), 0));
            // Importing a count of 0 empties the player's contents. A bundle with bytes left over
            // throws InvalidDataException.
            storage.ImportBundle(0x12345678, GameClient.U32s(0));
            Assert.Equal(GameClient.U32s(0), storage.ExportBundle(0x12345678));
            Assert.Throws<InvalidDataException>(() => storage.ImportBundle(0x12345678, GameClient.U32s(0, 0)));
            // Rekey returns how many contents it moved, here 1 from 0x1101 to 0x12345678.
            Assert.Equal(1, storage.Rekey(0x1101, 0x12345678));
            Assert.Equal(1u, BitConverter.ToUInt32(storage.ExportBundle(0x12345678), 0));
        }

        [Fact]
        public void SyncRefusesWhatItCannotTake()
        {
            // The services are built without folders. The online set tells SyncService which pids
            // are in a game.
            var accounts = new Accounts();
            var online = new HashSet<uint>();
            var sync = new SyncService(accounts, new OnlineDataService(null), new UserStorageService(null), online.Contains, Root);
            Func<string, string, string, HttpAnswer> send = (method, path, body) => sync.Handle(method, path, System.Text.Encoding.UTF8.GetBytes(body), "test");
            // A register body needs a pid, a tab and a name.
            Assert.Equal("400 Bad Request", send("POST", "/bgfc3/register", "player1").Status);
            // 305419896 is 0x12345678 and 286331153 is 0x11111111.
            Assert.Equal("200 OK", send("POST", "/bgfc3/register", "305419896\tplayer1").Status);
            online.Add(305419896);
            // The name belongs to an online player, so another pid gets 409 with a hint to pick
            // another nickname.
            HttpAnswer taken = send("POST", "/bgfc3/register", "286331153\tplayer1");
            Assert.Equal("409 Conflict", taken.Status);
            Assert.Contains("Choose another nickname", System.Text.Encoding.UTF8.GetString(taken.Body));
            // Uploading user data for a player who is online gets 409.
            Assert.Equal("409 Conflict", send("PUT", "/bgfc3/sync/305419896/user", "").Status);
            // 4353 is 0x1101, which has the shape of a generated pid, and is answered with 400.
            Assert.Equal("400 Bad Request", send("GET", "/bgfc3/sync/4353/user", "").Status);
            // A registered player with no statistics gets 404, and so does an unhandled DELETE.
            Assert.Equal("404 Not Found", send("GET", "/bgfc3/sync/305419896/stats", "").Status);
            Assert.Equal("404 Not Found", send("DELETE", "/bgfc3/sync/305419896/user", "").Status);
        }

        [Fact]
        public void PerformanceHistoryRefusesOversizedPlayerLists()
        {
            // The parameters are a count, that many pids, and one more U32, as in U32s(1, pid, 10)
            // in ServiceTests.
            var leaderboard = new LeaderboardService(new OnlineDataService(null));
            var game = new PrudpConnection { Remote = new IPEndPoint(IPAddress.Loopback, 5000) };
            Func<byte[], uint> error = parameters => RmcRequest.TryParse(leaderboard.Handle(game, new RmcRequest { Protocol = 109, Method = 10, Parameters = parameters })).ResponseError;
            // A count above MaxPlayers is refused.
            Assert.Equal(Rmc.CoreInvalidArgument, error(GameClient.U32s(LeaderboardService.MaxPlayers + 1)));
            // A count of 2 uses up 1 and 10 as pids, so nothing is left for the last value and the
            // call is refused.
            Assert.Equal(Rmc.CoreInvalidArgument, error(GameClient.U32s(2, 1, 10)));
            // An empty list is answered with error 0.
            Assert.Equal(0u, error(GameClient.U32s(0, 10)));
        }

        [Fact]
        public void FriendsAreToldWhoWentOffline()
        {
            var online = new List<uint> { 1, 2 };
            var sent = new List<string>();
            uint session = 9;
            // The session lookup places pid 2 in session 9 with type 7 and leaves every other pid
            // outside any session.
            var events = new FriendEventsService(() => online, (uint pid, out uint type, out uint id) => { type = 7; id = pid == 2 ? session : 0; return id != 0; });
            // Each event is logged as recipient, then the U32s at offsets 0, 4 and 12.
            events.Notify = (pid, data) => { sent.Add(pid + ":" + BitConverter.ToUInt32(data, 0) + ":" + BitConverter.ToUInt32(data, 4) + ":" + BitConverter.ToUInt32(data, 12)); return true; };
            // The first Update records who is online. Its events are cleared so that only those
            // caused by pid 2 going offline remain.
            events.Update();
            sent.Clear();
            online.Remove(2);
            events.Update();
            // Only player 1, who is still online, is told, and it gets three events about player 2
            // in this order.
            Assert.Equal(new[] { "1:2:1001001:9", "1:2:5000:0", "1:2:1000:0" }, sent);
        }

        [Fact]
        public void HexDumpsShowOffsetsBytesAndPrintableText()
        {
            // The two bytes use 6 characters of the hex column and 42 spaces bring it to 48, so
            // the text part lines up. The zero byte shows as '.'.
            Assert.Equal(Environment.NewLine + "    0000  41 00 " + new string(' ', 42) + " |A.|", Hex.Dump(new byte[] { 0x41, 0 }));
            Assert.Equal("", Hex.Dump(new byte[0]));
            // Line writes the chosen range as hex without spaces.
            Assert.Equal("4100", Hex.Line(new byte[] { 0x41, 0 }, 0, 2));
        }

        static byte[] Call(OnlineDataService data, PrudpConnection game, uint method, byte[] parameters)
        {
            return data.Handle(game, new RmcRequest { Protocol = OnlineDataService.Protocol, CallId = 1, Method = method, Parameters = parameters });
        }

        static byte[] FetchParameters(params byte[][] conditions)
        {
            // Unlike the request in Xp, the second value is 0 and no column name follows. The
            // table is always 9.
            var request = new QuazalWriter().U32(9).U32(0).U32((uint)conditions.Length);
            foreach (byte[] condition in conditions) request.Bytes(condition);
            return request.U32(0).String("").U32(0).ToArray();
        }

        static uint Fetch(OnlineDataService data, PrudpConnection game, params byte[][] conditions)
        {
            // The first U32 of the reply parameters is the row count.
            return new QuazalReader(RmcRequest.TryParse(Call(data, game, 1, FetchParameters(conditions))).Parameters).U32();
        }
    }
}
