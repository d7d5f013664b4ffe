using System;
using System.IO;

namespace cyvovel.Sync
{
    /// <summary>
    /// The per-host identity of a server. It is made on the first start and kept in the sync directory.
    /// </summary>
    public static class HostId
    {
        /// <summary>The name of the file in the sync directory.</summary>
        public const string FileName = "host-id";

        /// <summary>
        /// The host ID of this server; a new one is made and saved if there is none or it is corrupt.
        /// </summary>
        public static string Load(string directory)
        {
            // Without a directory the ID is not saved, so every call gives a different one.
            if (directory == null)
                return Create();

            string path = Path.Combine(directory, FileName);
            if (File.Exists(path))
            {
                // Trim drops the line break that is written below.
                string id = File.ReadAllText(path).Trim();
                if (IsValid(id))
                    return id;
                Log.Warning("host ID in " + path + " is not valid; a new one is made");
            }

            Directory.CreateDirectory(directory);
            string fresh = Create();
            // The ID goes to a uniquely named temporary file first, so host-id is only ever
            // replaced by a complete ID.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, fresh + "\r\n");
                // File.Replace needs an existing target, and File.Move fails if there is one.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            finally
            {
                // The temporary file is still there only if writing or moving it failed.
                if (File.Exists(temp))
                    File.Delete(temp);
            }

            Log.Info("host ID " + fresh + " made for " + directory);
            return fresh;
        }

        /// <summary>Whether the string is a 32-character lower-case hex string.</summary>
        public static bool IsValid(string id)
        {
            // This is the form Guid "N" gives: 32 hex digits, lower case, no dashes.
            if (id == null || id.Length != 32)
                return false;
            foreach (char c in id)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            return true;
        }

        private static string Create() => Guid.NewGuid().ToString("N");
    }
}
