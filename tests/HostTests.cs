/*
 * Tests host start-up: the previous log is archived and archives are pruned to Log.KeptLogs, and
 * debug lines can be switched on and off while the host runs. It also checks the exit code and
 * usage text that cyvovel.exe, run under mono, gives for bad arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using cyvovel;
using cyvovel.Services;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void StartArchivesTheLogAndDiagnosticsTurnDebugLinesOnAndOff()
        {
            string root = TestHost.NewRoot();
            string logs = Path.Combine(root, "server", "logs");
            Directory.CreateDirectory(logs);
            // Days 1 to KeptLogs + 2 give KeptLogs + 2 old archives. With the archive made at
            // start there are KeptLogs + 3, so the three oldest go and day 04 is the earliest one
            // left.
            for (int day = 1; day <= Log.KeptLogs + 2; day++)
                File.WriteAllText(Path.Combine(logs, "server-201001" + day.ToString("00") + "-000000.log"), "old");
            File.WriteAllText(Path.Combine(logs, "server.log"), "previous");
            // The archive's name is stamped with the old log's last-write time, which is the name
            // that the content check further down looks for.
            File.SetLastWriteTime(Path.Combine(logs, "server.log"), new DateTime(2020, 1, 2, 3, 4, 5));
            using (var host = new TestHost(root: root))
            using (var game = GameClient.Login("player1"))
            {
                string[] archives = Directory.GetFiles(logs, "server-*.log").Select(Path.GetFileName).OrderBy(f => f).ToArray();
                Assert.Equal(Log.KeptLogs, archives.Length);
                Assert.Equal("server-20100104-000000.log", archives[0]);
                Assert.Equal("previous", File.ReadAllText(Path.Combine(logs, "server-20200102-030405.log")));
                Assert.DoesNotContain("DEBUG", ReadLog(host));

                host.Host.SetDiagnostics(true);
                game.Call(LocalizationService.Protocol, 1, new byte[0]);
                Assert.Contains("DEBUG", ReadLog(host));
                host.Host.SetDiagnostics(false);
                // Only the text written after switching off is checked, since the earlier DEBUG
                // lines stay in the file.
                int length = ReadLog(host).Length;
                game.Call(LocalizationService.Protocol, 1, new byte[0]);
                Assert.DoesNotContain("DEBUG", ReadLog(host).Substring(length));
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("127.0.0.1 --key-sum 256")]
        [InlineData("127.0.0.1 --verbose")]
        public void BadArgumentsExitWithTheUsage(string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cyvovel.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(2, process.ExitCode);
                Assert.StartsWith("usage: cyvovel ADDRESS", error);
            }
        }

        static string ReadLog(TestHost host)
        {
            // FileShare.ReadWrite lets the file open while the running host still holds it for
            // writing.
            using (var stream = new FileStream(host.Host.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }
    }
}
