/*
 * Runs the embedded cyvovel server for one start/stop lifetime, deriving every storage path it
 * hands over from a single data directory. Start builds the server options and marks the host
 * running only after the server has started. IsRunning gates Stop, SetDiagnostics,
 * DiscoveryRunning and PlayerCount, so before a successful Start these do nothing or report false
 * and zero. Label goes straight to the server without that check.
 */
using System.IO;
using System.Net;

namespace evraDex.Core {
	// Owns one lifetime of the embedded server.
	public sealed class LanHost {
		// Shared server directory below the launcher's data folder.
		public LanHost() : this(Path.Combine(LauncherSettingsStore.DefaultRoot, "server")) {}
		public LanHost(string dataDirectory) {
			this.DataDirectory = dataDirectory;
		}

		public string DataDirectory {
			get;
		}
		public string LogDirectory {
			get {
				return Path.Combine(this.DataDirectory, "logs");
			}
		}
		public string LogFile {
			get {
				return Path.Combine(this.LogDirectory, "server.log");
			}
		}
		// Operator-provided playlists. Absent directory means the engine
		// catalogue alone.
		public string PlaylistDirectory {
			get {
				return Path.Combine(this.DataDirectory, "playlists");
			}
		}
		public bool IsRunning {
			get;
			private set;
		}
		public IPAddress Address {
			get;
			private set;
		}
		public string Label {
			get {
				return cyvovel.CYVOVEL.HostLabel;
			}
			set {
				cyvovel.CYVOVEL.HostLabel = value;
			}
		}
		public bool DiscoveryRunning {
			get {
				return this.IsRunning && cyvovel.CYVOVEL.DiscoveryRunning;
			}
		}
		public int PlayerCount {
			get {
				return this.IsRunning ? cyvovel.CYVOVEL.PlayerCount : 0;
			}
		}

		// Toggles diagnostics without restarting a host that players
		// are connected to. Does nothing when the value is unchanged.
		public void SetDiagnostics(bool on) {
			if (!this.IsRunning || cyvovel.Log.Verbose == on) {
				return;
			}
			cyvovel.Log.Verbose = on;
			cyvovel.Log.Info(on ? "diagnostics on" : "diagnostics off");
		}
		public void Start(IPAddress address, bool diagnostics = false) {
			if (this.IsRunning) {
				return;
			}
			// Only the data directory itself is created; the subfolder paths are passed as they
			// are.
			Directory.CreateDirectory(this.DataDirectory);
			cyvovel.ServerOptions options = new cyvovel.ServerOptions {
				PublicAddress = address,
				LogDirectory = this.LogDirectory,
				Diagnostics = diagnostics,
				PlayersFile = Path.Combine(this.DataDirectory, "players.txt"),
				OnlineDataDirectory = Path.Combine(this.DataDirectory, "onlinedata"),
				UserStorageDirectory = Path.Combine(this.DataDirectory, "userstorage"),
				SyncDirectory = this.DataDirectory,
				PlaylistDirectory = Directory.Exists(this.PlaylistDirectory)
					? this.PlaylistDirectory : null
			};
			try {
				cyvovel.CYVOVEL.Start(options);
			} catch {
				// Stopping after a failed start tears down whatever part of the server came up, so
				// a later Start can retry cleanly.
				cyvovel.CYVOVEL.Stop();
				throw;
			}
			// Both values are set only after the server starts, so a failed start leaves the host
			// marked as not running.
			this.Address = address;
			this.IsRunning = true;
		}

		public void Stop() {
			if (!this.IsRunning) {
				return;
			}
			cyvovel.CYVOVEL.Stop();
			// Address keeps its last value after Stop.
			this.IsRunning = false;
		}
	}
}
