/*
 * End-to-end tests through a real host. Each fact starts a TestHost, logs game clients in with
 * Login, and makes RMC calls by protocol and method number. Answers are read back with
 * QuazalReader or compared byte for byte with the output of QuazalWriter and U32s. Server pushes
 * are taken with Notification, one per call and in the order they were sent. Some facts prepare
 * files under a root before the host starts. One fact stops and restarts the host to prove saved
 * contents survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using cyvovel.Quazal;
using cyvovel.Services;
using Xunit;
using static Tests.GameClient;

namespace Tests
{
    /// <summary>The services as a game calls them, through the host that LanHost starts.</summary>
    public class ServiceTests
    {
        [Fact]
        public void NewsGiveTheConfiguredMessage()
        {
            using (new TestHost())
            using (var game = Login("player1"))
            {
                // Method 10 reports one message, and the header list from method 8 starts with a
                // count of 1.
                Assert.Equal(1u, new QuazalReader(game.Call(NewsService.Protocol, 10, new byte[0])).U32());
                var headers = new QuazalReader(game.Call(NewsService.Protocol, 8, U32s(0, 0, 0, 10)));
                Assert.Equal(1u, headers.U32());
                Assert.Equal(1u, headers.U32());
                // The reader skips fixed-size fields to reach the publisher, then the title, an
                // unchecked string, and the body of Default[0].
                var messages = new QuazalReader(game.Call(NewsService.Protocol, 9, U32s(1, 1)));
                Assert.Equal(1u, messages.U32());
                messages.Bytes(16);
                Assert.Equal(NewsService.Publisher, messages.String());
                messages.Bytes(24);
                Assert.Equal(NewsService.Default[0].Title, messages.String());
                messages.String();
                Assert.Equal(NewsService.Default[0].Body, messages.String());
            }
        }

        [Fact]
        public void LocaleTrackingAndStartupQueriesAreAnswered()
        {
            using (new TestHost())
            using (var game = Login("player1"))
            {
                // A locale set through method 2 is returned by method 1.
                game.Call(LocalizationService.Protocol, 2, new QuazalWriter().String("fr-FR").ToArray());
                Assert.Equal("fr-FR", new QuazalReader(game.Call(LocalizationService.Protocol, 1, new byte[0])).String());
                Assert.Empty(game.Call(TrackingService.Protocol, 1, new QuazalWriter().String("tag").ToArray()));
                Assert.Equal(U32s(0), game.Call(TrackingService.Protocol, 4, new byte[0]));
                Assert.Equal(U32s(0), game.Call(51, 1, new byte[0]));
                Assert.Equal(0u, new QuazalReader(game.Call(45, 1, new byte[0])).U32());
                // An unhandled method gets CoreNotImplemented as its error.
                Assert.Equal(Rmc.CoreNotImplemented, game.CallRaw(101, 99, new byte[0]).ResponseError);
            }
        }

        [Fact]
        public void GameSessionsAreCreatedFoundChangedAndTakenOver()
        {
            using (new TestHost())
            using (var host = Login("host"))
            using (var guest = Login("guest"))
            {
                // Creating returns the session type passed in, 7, and a new session id.
                var created = new QuazalReader(host.Call(GameSessionService.Protocol, 1, U32s(7, 1, 3, 30)));
                Assert.Equal(7u, created.U32());
                uint session = created.U32();
                host.Call(GameSessionService.Protocol, 21, new QuazalWriter().U32(1).String("prudps:/address=192.168.1.5;port=3074;type=2").ToArray());
                // The host adds the guest's pid with method 8 and changes the attributes to 1, 3,
                // 31 with method 2.
                host.Call(GameSessionService.Protocol, 8, U32s(7, session, 1, guest.Pid));
                host.Call(GameSessionService.Protocol, 2, U32s(7, session, 1, 3, 31));

                var found = new QuazalReader(guest.Call(GameSessionService.Protocol, 6, U32s(7, session)));
                // The 2 is followed by exactly two URLs.
                Assert.Equal(new[] { 7u, session, host.Pid, 2u }, new[] { found.U32(), found.U32(), found.U32(), found.U32() });
                Assert.Equal("prudps:/address=127.0.0.1;port=3074;type=2;RVCID=7", found.String());
                Assert.Equal("prudps:/address=127.0.0.1;port=3074;type=0;RVCID=7", found.String());
                Assert.Equal(U32s(1, 3, 31), found.Bytes(12));

                // Before the host's method 23 call, the guest's method 4 is refused. After it, the
                // guest gets the session and finds itself as owner.
                Assert.Equal(Rmc.CoreInvalidArgument, guest.CallRaw(GameSessionService.Protocol, 4, U32s(7, session)).ResponseError);
                host.Call(GameSessionService.Protocol, 23, U32s(7, session));
                Assert.Equal(U32s(7, session), guest.Call(GameSessionService.Protocol, 4, U32s(7, session)));
                found = new QuazalReader(host.Call(GameSessionService.Protocol, 6, U32s(7, session)));
                Assert.Equal(new[] { 7u, session, guest.Pid }, new[] { found.U32(), found.U32(), found.U32() });

                guest.Call(GameSessionService.Protocol, 5, U32s(7, session));
                guest.Call(GameSessionService.Protocol, 3, U32s(7, session));
                // After the guest's calls to methods 5 and 3, the session can no longer be found,
                // which is reported as CoreNotImplemented.
                Assert.Equal(Rmc.CoreNotImplemented, guest.CallRaw(GameSessionService.Protocol, 6, U32s(7, session)).ResponseError);
            }
        }

        [Fact]
        public void InvitationsReachTheInvitedAndTheirAnswersTheHost()
        {
            using (new TestHost())
            using (var host = Login("host"))
            using (var guest = Login("guest"))
            {
                // The session id is the U32 at offset 4 of the create reply.
                uint session = BitConverter.ToUInt32(host.Call(GameSessionService.Protocol, 1, U32s(7, 0)), 4);
                foreach (uint answer in new uint[] { 17, 18, 19 })
                {
                    host.Call(GameSessionService.Protocol, 12, new QuazalWriter().U32(7).U32(session).U32(1).U32(guest.Pid).String("join me").ToArray());
                    var invitation = new QuazalReader(guest.Notification());
                    Assert.Equal(new[] { host.Pid, 7005u, 0u, session }, new[] { invitation.U32(), invitation.U32(), invitation.U32(), invitation.U32() });
                    Assert.Equal("join me", invitation.String());
                    // Answers 17 and 18 come from the guest and go to the host. Answer 19 comes
                    // from the host and goes to the guest.
                    GameClient from = answer == 19 ? host : guest, to = answer == 19 ? guest : host;
                    from.Call(GameSessionService.Protocol, answer, U32s(7, session));
                    var told = new QuazalReader(to.Notification());
                    // The notified code is answer - 17 + InvitationAccepted; for example, answer
                    // 18 gives InvitationAccepted + 1.
                    Assert.Equal(new[] { from.Pid, answer - 17 + GameSessionService.InvitationAccepted, 0u, session }, new[] { told.U32(), told.U32(), told.U32(), told.U32() });
                }
                // A player who is not connected fails the call, but the others are still invited.
                Assert.Equal(Rmc.CoreNotImplemented, host.CallRaw(GameSessionService.Protocol, 12, new QuazalWriter().U32(7).U32(session).U32(2).U32(99).U32(guest.Pid).String("join me").ToArray()).ResponseError);
                // The guest is still invited, even though pid 99 made the call fail.
                var reached = new QuazalReader(guest.Notification());
                Assert.Equal(new[] { host.Pid, 7005u, 0u, session }, new[] { reached.U32(), reached.U32(), reached.U32(), reached.U32() });
            }
        }

        [Fact]
        public void OnlineDataIsStoredAddedFetchedPurgedAndNotified()
        {
            // The playlist file is written before the host starts and later appears in column
            // "xml" of table 1.
            string root = TestHost.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "server", "playlists"));
            File.WriteAllText(Path.Combine(root, "server", "playlists", "5.xml"), "<CPlaylist id=\"5\" name=\"LAN night\" sessionType=\"1\"><mapCycle><maps>"
                + "<map name=\"Map A\" gamemode=\"FCXDomination\"><id idHigh=\"1\" idLow=\"2\" idType=\"3\"/></map></maps></mapCycle></CPlaylist>");
            using (new TestHost(root: root))
            using (var reporter = Login("player1"))
            using (var player = Login("player2"))
            {
                // A store with action 1 about another player notifies that player with the
                // reporter's pid, DataChangedNotification and the table.
                reporter.Store(6, Field("client_id", player.Pid, key: 1), Field("xp", 100, action: 1));
                var changed = new QuazalReader(player.Notification());
                Assert.Equal(new[] { reporter.Pid, OnlineDataService.DataChangedNotification, 6u }, new[] { changed.U32(), changed.U32(), changed.U32() });
                // The second store adds 50 to the first 100, giving 150.
                reporter.Store(6, Field("client_id", player.Pid, key: 1), Field("xp", 50, action: 1));
                List<List<OnlineDataService.Field>> rows = Fetch(reporter, 6, "xp", Field("client_id", player.Pid));
                Assert.Equal(150u, rows.Single().Single().Int32);

                player.Store(2, Field("pid", player.Pid, key: 1), Field("level", 5));
                // The answer to method 4 starts with a count of 2.
                var batch = new QuazalReader(player.Call(OnlineDataService.Protocol, 4, U32s(0)));
                Assert.Equal(2u, batch.U32());
                Assert.Equal(new uint[] { 2, 1 }, new[] { batch.U32(), batch.U32() });

                // Method 3 removes the rows of table 6 that match the condition, so the later
                // fetch is empty.
                reporter.Call(OnlineDataService.Protocol, 3, new QuazalWriter().U32(6).U32(1).Bytes(Field("client_id", player.Pid)).ToArray());
                Assert.Empty(Fetch(reporter, 6, "xp", Field("client_id", player.Pid)));
                Assert.Contains("LAN night", Fetch(reporter, 1, "xml").Single().Single().Text);
            }
        }

        static List<List<OnlineDataService.Field>> Fetch(GameClient game, uint table, string column, params byte[][] conditions)
        {
            // The request holds the table, one column name and the conditions, followed by U32(0),
            // an empty string and U32(0).
            var request = new QuazalWriter().U32(table).U32(1).String(column).U32((uint)conditions.Length);
            foreach (byte[] condition in conditions) request.Bytes(condition);
            byte[] answer = game.Call(OnlineDataService.Protocol, 1, request.U32(0).String("").U32(0).ToArray());
            int position = 4;
            var rows = new List<List<OnlineDataService.Field>>();
            // The answer is a row count, then for each row a field count and its fields. Each
            // field is read by Field.Parse, which moves position forward.
            for (uint row = BitConverter.ToUInt32(answer, 0); row > 0; row--)
            {
                var fields = new List<OnlineDataService.Field>();
                uint count = BitConverter.ToUInt32(answer, position);
                for (position += 4; count > 0; count--)
                    fields.Add(OnlineDataService.Field.Parse(answer, ref position));
                rows.Add(fields);
            }
            return rows;
        }

        [Fact]
        public void UserContentsAreSavedReadInFragmentsSearchedAndKept()
        {
            using (var host = new TestHost())
            {
                // 3000 bytes in a repeating 0 to 255 pattern, so bytes put back out of order would
                // not match.
                byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
                byte[] properties = new QuazalWriter().U32(1).U32(7).U8(4).U16(5).Bytes(Encoding.ASCII.GetBytes("title")).ToArray();
                ulong id;
                using (var owner = Login("player1"))
                using (var other = Login("player2"))
                {
                    // Saving returns the 3 sent with it and a new id. Together they form the key
                    // used by every later call.
                    var saved = new QuazalReader(owner.Call(UserStorageService.Protocol, 5, new QuazalWriter().Bytes(properties).Buffer(data).U32(3).U64(0).ToArray()));
                    Assert.Equal(3u, saved.U32());
                    id = saved.U64();
                    byte[] key = new QuazalWriter().U32(3).U64(id).ToArray();
                    Assert.Equal(data, new QuazalReader(other.Call(UserStorageService.Protocol, 8, key)).Buffer());
                    // Method 11 returns the key, the owner's pid and the saved properties.
                    Assert.Equal(new QuazalWriter().Bytes(key).U32(owner.Pid).Bytes(properties).ToArray(), other.Call(UserStorageService.Protocol, 11, key));
                    byte[] search = new QuazalWriter().U32(3).U32(0).U32(0).U32(10).U32(1).U32(2).U8(1).U64(owner.Pid).ToArray();
                    Assert.Equal(1u, new QuazalReader(other.Call(UserStorageService.Protocol, 1, search)).U32());
                    // Method 21 counts the caller's own contents: 0 for the other player and 1 for
                    // the owner.
                    Assert.Equal(U32s(0), other.Call(UserStorageService.Protocol, 21, U32s(3)));
                    Assert.Equal(1u, new QuazalReader(owner.Call(UserStorageService.Protocol, 21, U32s(3))).U32());
                    // Another player's method 3 on the owner's content is refused.
                    Assert.Equal(Rmc.CoreInvalidArgument, other.CallRaw(UserStorageService.Protocol, 3, key).ResponseError);
                }
                // Restarting the host shows that the content is read back from disk.
                host.Host.Stop();
                host.Host.Start(System.Net.IPAddress.Loopback);
                using (var owner = Login("player1"))
                    Assert.Equal(data, new QuazalReader(owner.Call(UserStorageService.Protocol, 8, new QuazalWriter().U32(3).U64(id).ToArray())).Buffer());
            }
        }

        [Fact]
        public void PerformanceHistoryComesFromTheStoredRounds()
        {
            using (new TestHost())
            using (var game = Login("player1"))
            {
                game.Store(7, Field("client_id", game.Pid), Field("match_id", 1), Field("playtime", 600), Field("xp", 1200),
                    Field("tp", 300), Field("kills", 10), Field("deaths", 5), Field("kills_assist", 2), Field("kills_headshot", 3));
                // The answer has the stored kills, assists and headshots (10, 2, 3) as the last
                // three values.
                Assert.Equal(U32s(1, 8, game.Pid, 1, 12000, 3000, 200, 10, 2, 3), game.Call(LeaderboardService.Protocol, 10, U32s(1, game.Pid, 10)));
            }
        }

        [Fact]
        public void LanFriendIdsResolveToPlayers()
        {
            using (new TestHost())
            using (var game = Login("player1"))
            using (var friend = Login("player2"))
            {
                // The friend's platform id is sent to protocol 102, method 3. The reply repeats it
                // with the friend's pid added.
                byte[] platform = LanPlayersService.PlatformId(friend.Pid);
                byte[] answer = game.Call(102, 3, new QuazalWriter().U32(1).StringBytes(platform).ToArray());
                Assert.Equal(new QuazalWriter().U32(1).StringBytes(platform).U32(friend.Pid).ToArray(), answer);
            }
        }

        [Fact]
        public void FriendsAreToldWhoCameOnlineAndJoinedASession()
        {
            using (new TestHost())
            using (var game = Login("player1"))
            using (var friend = Login("player2"))
            {
                // The friend's login sends FriendListChanged and then FriendPresence with value 1.
                // Its new session sends FriendJoinedSession with the session id.
                Assert.Equal(FriendEventsService.Event(friend.Pid, FriendEventsService.FriendListChanged, 1), game.Notification());
                Assert.Equal(FriendEventsService.Event(friend.Pid, FriendEventsService.FriendPresence, 1), game.Notification());
                uint session = BitConverter.ToUInt32(friend.Call(GameSessionService.Protocol, 1, U32s(7, 0)), 4);
                Assert.Equal(FriendEventsService.Event(friend.Pid, FriendEventsService.FriendJoinedSession, session), game.Notification());
            }
        }

        [Fact]
        public void NatProbeIsEchoed()
        {
            using (new TestHost())
            using (var probe = new GameClient(new cyvovel.ServerOptions().NatDetectPort))
            {
                // Every byte in the 26-byte datagram is distinct, so the echoed bytes 10 to 24
                // would show any shift.
                byte[] datagram = Enumerable.Range(0, 26).Select(i => (byte)(0x71 + i)).ToArray();
                byte[] echo = probe.Raw(datagram);
                Assert.Equal(datagram.Skip(10).Take(15), echo.Take(15));
                // Byte 15 of the echo is Checksum8 over the first 15 echoed bytes, with 0 as the
                // second argument.
                Assert.Equal(PrudpPacket.Checksum8(echo, 15, 0), echo[15]);
            }
        }
    }
}
