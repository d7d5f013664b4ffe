using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace cyvovel
{
    /// <summary>
    /// Formatting of packet hex dumps, the format of the diagnostics mode.
    /// </summary>
    public static class Hex
    {
        /// <summary>
        /// Formats a byte range the way the hex dump viewers do: the offset, the bytes and the
        /// printable ASCII characters on the right.
        /// </summary>
        public static string Dump(byte[] data, int offset, int count)
        {
            // Every row begins with a line break, so a dump starts on a fresh line after the
            // caller's text, and a count of 0 gives an empty string.
            StringBuilder packet = new StringBuilder();
            for (int o = 0; o < count; o += 16)
            {
                // Only the last row can be short: 20 bytes make rows at 0000 and 0010, the second
                // holding 4 bytes.
                int line = System.Math.Min(16, count - o);
                // The offset column counts from the start of the range, not from offset in the
                // buffer.
                packet.Append(System.Environment.NewLine).Append("    ").Append(o.ToString("x4")).Append("  ");

                for (int i = 0; i < 16; i++)
                {
                    // The missing bytes of a short row are padded with three spaces so its ASCII
                    // column lines up with the full rows.
                    if (i < line)
                        packet.Append(data[offset + o + i].ToString("x2") + " ");
                    else
                        packet.Append("   ");
                }
                packet.Append(" |");

                for (int i = 0; i < line; i++)
                {
                    byte character = data[offset + o + i];
                    // Only printable ASCII, 32 to 126, is shown as is; control and high bytes
                    // become '.'.
                    packet.Append(character > 31 && character < 127 ? (char)character : '.');
                }
                packet.Append('|');
            }
            return packet.ToString();
        }

        /// <summary>Formats a whole buffer.</summary>
        public static string Dump(byte[] data) => Dump(data, 0, data.Length);

        /// <summary>The data as hex without formatting.</summary>
        public static string Line(byte[] data, int offset, int count)
        {
            StringBuilder builder = new StringBuilder(count * 2);
            for (int i = 0; i < count; i++)
                builder.Append(data[offset + i].ToString("x2"));
            return builder.ToString();
        }
    }

    /// <summary>
    /// The log writer. Previous log files are renamed by their date (<c>server-20120224-130526.log</c>); the twenty
    /// last logs are kept and the oldest are deleted when the log file is opened.
    /// </summary>
    public static class Log
    {
        /// <summary>The number of log files that are kept in the log directory.</summary>
        public const int KeptLogs = 20;

        /// <summary>
        /// OpenFile and Write share this lock, so no line goes to a writer that is being disposed
        /// or replaced.
        /// </summary>
        private static readonly object _lock = new object();
        private static StreamWriter _file;

        /// <summary>The path of the log file of this session.</summary>
        public static string FilePath { get; private set; }

        /// <summary>
        /// Opens the log file and deletes the oldest logs over <see cref="KeptLogs"/>.
        /// </summary>
        public static void OpenFile(string directory)
        {
            lock (_lock)
            {
                // The old writer has to be closed before server.log can be moved.
                _file?.Dispose();
                _file = null;

                Directory.CreateDirectory(directory);
                FilePath = Path.Combine(directory, "server.log");

                if (File.Exists(FilePath))
                {
                    // The archive is named by the time the previous session last wrote, not the
                    // time it started.
                    string stamp = File.GetLastWriteTime(FilePath).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                    string archived = Path.Combine(directory, "server-" + stamp + ".log");
                    // File.Move throws when the target exists, so an archive stamped with the same
                    // second is overwritten.
                    if (File.Exists(archived))
                        File.Delete(archived);
                    File.Move(FilePath, archived);
                }

                string[] logs = Directory.GetFiles(directory, "server-*.log");
                // The yyyyMMdd-HHmmss stamp sorts ordinally in time order, so the first entries
                // are the oldest; with 23 archives the first 3 are deleted.
                System.Array.Sort(logs, System.StringComparer.Ordinal);
                for (int i = 0; i < logs.Length - KeptLogs; i++)
                {
                    // A log that cannot be deleted now is left for a later open.
                    try { File.Delete(logs[i]); } catch (IOException) { }
                }

                // Truncates the file and writes UTF-8 without a BOM; AutoFlush puts every line on
                // disk as it is written.
                _file = new StreamWriter(FilePath, false, new UTF8Encoding(false)) { AutoFlush = true };
            }
        }

        /// <summary>Writes an information-level event line.</summary>
        public static void Info(string message, [CallerFilePath] string callerFile = "") => Write("INFO", message, callerFile);

        /// <summary>Writes a warning line.</summary>
        public static void Warning(string message, [CallerFilePath] string callerFile = "") => Write("WARNING", message, callerFile);

        /// <summary>Whether the debug-level trace lines are written.</summary>
        public static bool Verbose { get; set; }

        /// <summary>
        /// Writes a debug-level trace line. Debug is too detailed for the user-facing log, so it is written only
        /// when verbose logging is enabled.
        /// </summary>
        public static void Debug(string message, [CallerFilePath] string callerFile = "")
        {
            if (Verbose)
                Write("DEBUG", message, callerFile);
        }

        /// <summary>Writes an error line.</summary>
        public static void Error(string message, [CallerFilePath] string callerFile = "") => Write("ERROR", message, callerFile);

        private static void Write(string level, string message, string callerFile)
        {
            string origin = string.IsNullOrEmpty(callerFile) ? "" : Path.GetFileNameWithoutExtension(callerFile) + ": ";
            string line = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " - " + origin + level + ": " + message;

            lock (_lock)
            {
                // The console always gets the line; the file gets it only after OpenFile.
                System.Console.WriteLine(line);
                if (_file != null)
                    _file.WriteLine(line);
            }
        }
    }
}
