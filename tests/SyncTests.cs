/*
 * Runs PlayerDataSync and raw HTTP requests against a TestHost on loopback. The tests cover
 * registering by push, pulling statistics a GameClient stored, refusing a nickname a connected
 * game holds, merging the host's user bundle with a backup, and the server's handling of chunked,
 * expect-continue, oversized and unknown requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using cyvovel.Quazal;
using cyvovel.Services;
using cyvovel.Sync;
using evraDex.Core;
using Xunit;

namespace Tests
{
    public class SyncTests
    {
        const uint PlayerId = 0x12345678;

        [Fact]
        public void PushRegistersAndPullBringsTheStatisticsAGameStored()
        {
            using (var host = new TestHost())
            {
                var sync = new PlayerDataSync(host.Root, PlayerId);
                sync.PushAsync("127.0.0.1", "player1").Wait();
                // A push registers the player as a tab-separated id and nickname line in
                // players.txt and leaves both local files in place.
                Assert.Contains(PlayerId + "\tplayer1", File.ReadAllText(Path.Combine(host.Host.DataDirectory, "players.txt")));
                Assert.True(File.Exists(sync.StatsFile));
                Assert.True(File.Exists(sync.UserFile));

                using (var game = GameClient.Login("player1"))
                {
                    // Logging in with the pushed nickname yields the id the sync was built with.
                    Assert.Equal(PlayerId, game.Pid);
                    game.Store(6, GameClient.Field("client_id", PlayerId, key: 1), GameClient.Field("xp", 1200, action: 1));
                }
                // The xp of 1200 exists only on the host until this pull brings it into the
                // statistics that Summarize reads.
                sync.PullAsync("127.0.0.1").Wait();
                PlayerDataSync.Summary summary = sync.Summarize();
                Assert.Equal(1200UL, summary.Xp);
                Assert.Equal("player1", summary.Nickname);
            }
        }

        [Fact]
        public void NicknameOfAConnectedGameIsRefused()
        {
            using (var host = new TestHost())
            using (GameClient.Login("player2"))
            {
                // Wait wraps the task's failure in an AggregateException, so the
                // SyncRefusedException is its inner exception.
                var error = Assert.Throws<AggregateException>(() => new PlayerDataSync(host.Root, PlayerId).PushAsync("127.0.0.1", "player2").Wait());
                var refused = Assert.IsType<SyncRefusedException>(error.InnerException);
                Assert.Contains("still connected", refused.Message);
            }
        }

        [Fact]
        public void BundleTheHostKeptIsReplacedByTheHostsCopy()
        {
            using (var host = new TestHost())
            {
                var sync = new PlayerDataSync(host.Root, PlayerId);
                // The record holds 3, an id with PlayerId in the upper 32 bits and 1 in the lower,
                // PlayerId, a buffer holding zero, and the save text.
                byte[] content = new QuazalWriter().U32(3).U64(((ulong)PlayerId << 32) + 1).U32(PlayerId).Buffer(new QuazalWriter().U32(0).ToArray()).Buffer(Encoding.ASCII.GetBytes("<save one>")).ToArray();
                byte[] local = new QuazalWriter().U32(1).Buffer(content).ToArray();
                Directory.CreateDirectory(sync.Directory);
                File.WriteAllBytes(sync.UserFile, local);
                sync.PushAsync("127.0.0.1", "player3").Wait();

                using (var game = GameClient.Login("player3"))
                    game.Call(UserStorageService.Protocol, 5, new QuazalWriter().U32(0).Buffer(Encoding.ASCII.GetBytes("<save two>")).U32(3).U64(0).ToArray());
                sync.PushAsync("127.0.0.1", "player3").Wait();

                string bundle = Encoding.ASCII.GetString(File.ReadAllBytes(sync.UserFile));
                Assert.Contains("<save one>", bundle);
                Assert.Contains("<save two>", bundle);
                // After the second push the user file holds both saves, and the only backup holds
                // the bytes written before the first push.
                Assert.Equal(local, File.ReadAllBytes(Directory.GetFiles(sync.BackupDirectory).Single()));
            }
        }

        [Fact]
        public void ChunkedBodiesAreJoinedContinueIsSentAndBodiesOverTheLimitRefused()
        {
            using (var host = new TestHost())
            {
                // Chunk sizes 5 and hex c (12) carry 30541 and 9896, tab, player4, which join into
                // the line asserted next.
                Assert.StartsWith("HTTP/1.1 200 OK", Send("POST /bgfc3/register HTTP/1.1\r\nHost: 127.0.0.1\r\nTransfer-Encoding: chunked\r\n\r\n"
                    + "5\r\n30541\r\n" + "c\r\n9896\tplayer4\r\n" + "0\r\n\r\n"));
                Assert.Contains("305419896\tplayer4", File.ReadAllText(Path.Combine(host.Host.DataDirectory, "players.txt")));
                // Content-Length 17 is exactly the id, tab and player5. The interim 100 response
                // must come before the 200.
                Assert.StartsWith("HTTP/1.1 100 Continue\r\n\r\nHTTP/1.1 200 OK", Send("POST /bgfc3/register HTTP/1.1\r\nExpect: 100-continue\r\nContent-Length: 17\r\n\r\n305419896\tplayer5"));
                Assert.StartsWith("HTTP/1.1 413", Send("PUT /bgfc3/sync/305419896/user HTTP/1.1\r\nContent-Length: " + (SyncService.MaxBody + 1) + "\r\n\r\n"));
                // Only a chunk size of MaxBody + 1 in hex is sent, with no data, so the refusal
                // rests on the declared size.
                Assert.StartsWith("HTTP/1.1 413", Send("PUT /bgfc3/sync/305419896/user HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n" + (SyncService.MaxBody + 1).ToString("x") + "\r\n"));
                Assert.StartsWith("HTTP/1.1 404", Send("GET /index.html HTTP/1.1\r\n\r\n"));
            }
        }

        static string Send(string request)
        {
            using (var client = new TcpClient("127.0.0.1", 80))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only once the server closes the connection, so each response
                // tested here must end with a close.
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }
    }
}
