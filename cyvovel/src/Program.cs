/*
 * Runs the server as a standalone process. Main parses the arguments, points every data location
 * in the options at the current folder, starts the server and blocks until Ctrl+C, then stops it.
 * The exit code is 2 for bad arguments, 1 when the start fails and 0 after a normal stop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace cyvovel
{
    /// <summary>
    /// The server on its own: <c>cyvovel ADDRESS [--key-sum N] [--diagnostics]</c>. Its data goes
    /// below the current folder, laid out as the launcher lays out its own; it runs until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ServerOptions options = Parse(args);
            if (options == null)
            {
                Console.Error.WriteLine("usage: cyvovel ADDRESS [--key-sum N] [--diagnostics]");
                return 2;
            }

            string data = Directory.GetCurrentDirectory();
            options.LogDirectory = Path.Combine(data, "logs");
            options.PlayersFile = Path.Combine(data, "players.txt");
            options.OnlineDataDirectory = Path.Combine(data, "onlinedata");
            options.UserStorageDirectory = Path.Combine(data, "userstorage");
            options.SyncDirectory = data;
            string playlists = Path.Combine(data, "playlists");
            // The playlist folder is optional; when it is absent, the option stays null.
            options.PlaylistDirectory = Directory.Exists(playlists) ? playlists : null;

            var stop = new ManualResetEvent(false);
            // Cancelling the event keeps the process alive after Ctrl+C, so Main goes on to run
            // CYVOVEL.Stop before it returns.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            try
            {
                CYVOVEL.Start(options);
            }
            catch (Exception e)
            {
                Log.Error("start failed: " + e.Message);
                CYVOVEL.Stop();
                return 1;
            }
            stop.WaitOne();
            CYVOVEL.Stop();
            return 0;
        }

        /// <summary>The options the arguments give, or null when they are missing or malformed.</summary>
        private static ServerOptions Parse(string[] args)
        {
            IPAddress address;
            // The address must be IPv4; an IPv6 or unparsable first argument gives the usage text.
            if (args.Length == 0 || !IPAddress.TryParse(args[0], out address) || address.AddressFamily != AddressFamily.InterNetwork)
                return null;
            var options = new ServerOptions { PublicAddress = address };
            for (int i = 1; i < args.Length; i++)
            {
                int sum;
                if (args[i] == "--diagnostics")
                    options.Diagnostics = true;
                else if (args[i] == "--key-sum" && i + 1 < args.Length
                    && int.TryParse(args[++i], NumberStyles.None, CultureInfo.InvariantCulture, out sum) && sum <= 255)
                    options.AccessKeySum = sum;
                else
                    return null;
            }
            return options;
        }
    }
}
