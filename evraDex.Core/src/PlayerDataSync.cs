using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using cyvovel.Services;
using cyvovel.Sync;

namespace evraDex.Core {
	// Registration and synchronisation against a hosting LAN server: this
	// session's player joins the shared player folder and mirrors the host's
	// statistics and user storage, both ways.
	public sealed class PlayerDataSync {
		public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

		// Newest first; an overwritten or replaced file keeps its predecessor here.
		public const int BackupsKept = 30;

		public PlayerDataSync(string root, uint playerId) {
			if (!Accounts.IsPlayerId(playerId)) {
				throw new ArgumentException("Invalid PlayerID " + playerId);
			}
			this.PlayerId = playerId;
			this.Directory = Path.Combine(root, "players",
				playerId.ToString(CultureInfo.InvariantCulture));
		}

		public uint PlayerId {
			get;
		}
		public string Directory {
			get;
		}
		public string StatsFile {
			get {
				return Path.Combine(this.Directory, "stats.json");
			}
		}
		public string UserFile {
			get {
				return Path.Combine(this.Directory, "user.bin");
			}
		}
		public string BackupDirectory {
			get {
				return Path.Combine(this.Directory, "backups");
			}
		}

		// A fresh PlayerID: [0x01-0x7F] followed by three octets of
		// [0x01-0xFF].
		public static uint NewPlayerId(Random random) {
			// Next's upper bound is exclusive: the first octet is 1–127, keeping the top bit
			// clear, and no octet is zero; 0x12, 0x34, 0x56, 0x78 give 0x12345678.
			uint id = (uint)random.Next(1, 0x80);
			for (int i = 0; i < 3; i++) {
				id = (id << 8) | (uint)random.Next(1, 0x100);
			}
			return id;
		}

		// The player folders under root, most recently used first, judged by
		// their newest file.
		public static uint[] ListPlayerIds(string root) {
			string players = Path.Combine(root, "players");
			if (!System.IO.Directory.Exists(players)) {
				return new uint[] {};
			}
			return new DirectoryInfo(players).GetDirectories()
				.Select(folder => new {
					Name = folder.Name,
					Id = uint.TryParse(folder.Name, NumberStyles.None,
						CultureInfo.InvariantCulture, out uint id) ? id : 0,
					Files = new string[] { "stats.json", "user.bin" }
						.Select(name => new FileInfo(Path.Combine(folder.FullName, name)))
						.Where(file => file.Exists).ToArray()
				})
				// Only folders named exactly by a valid PlayerID and holding
				// data count as accounts.
				.Where(player => Accounts.IsPlayerId(player.Id)
					&& player.Id.ToString(CultureInfo.InvariantCulture) == player.Name
					&& player.Files.Length > 0)
				.OrderByDescending(player => player.Files.Max(file => file.LastWriteTimeUtc))
				.Select(player => player.Id)
				.ToArray();
		}
		// What a session registers as, kept next to stats.json.
		public string NicknameFile {
			get {
				return Path.Combine(Directory, "nickname.txt");
			}
		}
		// Best effort: a failure here never stops the sync.
		void WriteNickname(string nickname) {
			try {
				System.IO.Directory.CreateDirectory(this.Directory);
				if (!File.Exists(this.NicknameFile)
						|| File.ReadAllText(this.NicknameFile, Encoding.UTF8).Trim() != nickname) {
					File.WriteAllText(this.NicknameFile, nickname, new UTF8Encoding(false));
				}
			} catch (Exception error) when (
				error is IOException || error is UnauthorizedAccessException
			) {}
		}

		// Everything a menu lists of an account, read without the server running
		// or the file changing: the nickname a session registers as, the XP and
		// when it last synced. Null-valued where the account has never synced.
		public Summary Summarize() {
			Summary summary = new Summary { PlayerId = this.PlayerId };
			try {
				if (File.Exists(this.NicknameFile)) {
					summary.Nickname = File.ReadAllText(this.NicknameFile, Encoding.UTF8).Trim();
				}
				// An empty file counts as no nickname.
				if (summary.Nickname == "") {
					summary.Nickname = null;
				}
				if (File.Exists(this.StatsFile)) {
					summary.Xp = this.LoadStats().Total(6, "", "xp");
				}
				DateTime[] written = new string[] { this.StatsFile, this.UserFile }
					.Where(File.Exists).Select(File.GetLastWriteTime).ToArray();
				if (written.Length > 0) {
					summary.LastSync = written.Max();
				}
			} catch (Exception error) when (
				error is IOException || error is UnauthorizedAccessException
					|| error is System.Runtime.Serialization.SerializationException
					|| error is InvalidDataException
			) {
				// Whatever was read before the failure is what the menu gets.
			}
			return summary;
		}
		// The most recently used player folder when one exists, otherwise a
		// freshly minted PlayerID.
		public static uint ChooseStartId(string root, Random random, out bool taken) {
			uint[] accounts = ListPlayerIds(root);
			// Tells the caller whether the ID belongs to an existing folder or was just minted.
			taken = accounts.Length > 0;
			return taken ? accounts[0] : NewPlayerId(random);
		}

		// Registers, then trades both ways.
		//
		// Statistics go up first and the merged result comes back. An absent or
		// empty local user bundle is fetched from the host; otherwise it is
		// uploaded, and the host's copy is fetched when the host keeps its own.
		public Task PushAsync(string host, string nickname) {
			return Task.Run(() => {
				this.Register(host, nickname);
				// Written only after the host accepted the registration, so a refused nickname is
				// never recorded.
				this.WriteNickname(nickname);
				this.SyncStats(host);
				// An empty local bundle is never uploaded; the host's copy is fetched instead.
				if (!File.Exists(this.UserFile) || IsEmptyBundle(File.ReadAllBytes(this.UserFile))) {
					this.PullUser(host);
					return;
				}
				HttpStatusCode status;
				string reply = Encoding.UTF8.GetString(this.Send(host, "PUT", "user", File.ReadAllBytes(this.UserFile), out status));
				// The host kept its own copy; fetching it backs up the local file before replacing
				// it.
				if (status == HttpStatusCode.Conflict || reply == "KEPT_HOST") {
					this.PullUser(host);
				} else if (status != HttpStatusCode.OK) {
					throw new IOException("user storage sync: " + status + " " + reply);
				}
			});
		}

		// Syncs statistics and fetches the host's user storage without
		// registering. Nothing is overwritten without copying it first.
		public Task PullAsync(string host) {
			return Task.Run(() => {
				this.SyncStats(host);
				this.PullUser(host);
			});
		}

		// What this session's player has on this machine. A missing file is
		// no statistics; the sync registers them from zero.
		public PlayerStats LoadStats() {
			return File.Exists(this.StatsFile)
				? PlayerStats.Read(this.StatsFile) : new PlayerStats(this.PlayerId);
		}

		void Register(string host, string nickname) {
			HttpStatusCode status;
			string reply = Encoding.UTF8.GetString(this.Send(host, "POST", null,
				Encoding.UTF8.GetBytes(this.PlayerId.ToString(CultureInfo.InvariantCulture)
					+ "\t" + nickname), out status));
			if (status == HttpStatusCode.Conflict) {
				// The host's message is already worded for the player.
				throw new SyncRefusedException(reply);
			}
			if (status != HttpStatusCode.OK) {
				throw new IOException("registration: " + (int)status + " " + reply);
			}
		}

		void SyncStats(string host) {
			// Out first: whatever this machine played since the last sync has
			// to be in the host's merge, and the host's reply is merged back in.
			PlayerStats local = this.LoadStats();
			HttpStatusCode status;
			// Send returns the body for error statuses too, so the host's message ends up in the
			// exception.
			byte[] reply = this.Send(host, "PUT", "stats", local.ToJson(), out status);
			if (status != HttpStatusCode.OK) {
				throw new IOException("statistics sync: " + (int)status + " "
					+ Encoding.UTF8.GetString(reply));
			}
			PlayerStats merged = PlayerStats.Merge(local, PlayerStats.Parse(reply));
			// An unchanged merge writes nothing and makes no backup; a missing file is always
			// written, even with no statistics in it.
			if (File.Exists(this.StatsFile) && merged.Canonical() == local.Canonical()) {
				return;
			}
			this.Replace(this.StatsFile, merged.ToJson(), "stats");
		}

		void PullUser(string host) {
			HttpStatusCode status;
			byte[] reply = this.Send(host, "GET", "user", null, out status);
			if (status != HttpStatusCode.OK) {
				throw new IOException("user storage sync: " + (int)status);
			}
			if (File.Exists(this.UserFile)
					&& File.ReadAllBytes(this.UserFile).SequenceEqual(reply)) {
				return;
			}
			this.Replace(this.UserFile, reply, "user");
		}

		// A bundle of nothing but a zero count holds no saved data.
		static bool IsEmptyBundle(byte[] bundle) {
			// A four-byte count of zero; a zero reads the same in either byte order.
			return bundle.Length == 4 && BitConverter.ToUInt32(bundle, 0) == 0;
		}

		// Replaces a file the sync earlier wrote, keeping the predecessor in
		// the backups folder.
		void Replace(string file, byte[] content, string name) {
			System.IO.Directory.CreateDirectory(this.Directory);
			if (File.Exists(file)) {
				System.IO.Directory.CreateDirectory(this.BackupDirectory);
				// Timestamped to the millisecond; two backups of one name in the same millisecond
				// share a file name and the later overwrites.
				File.Copy(file, Path.Combine(this.BackupDirectory,
					name + "-"
					+ DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
					+ Path.GetExtension(file)), true);
				// Pruned right after each copy, so at most BackupsKept files remain.
				RemoveOldBackups();
			}
			JsonFile.WriteAtomically(file, content);
		}

		void RemoveOldBackups() {
			foreach (string old in new DirectoryInfo(this.BackupDirectory).GetFiles()
					.OrderByDescending(f => f.LastWriteTimeUtc).Skip(BackupsKept)
					.Select(f => f.FullName).ToArray()) {
				try {
					File.Delete(old);
				} catch (IOException) {
				}
			}
		}

		HttpWebRequest Request(string host, string method, string item,
				byte[] body, out IPAddress address) {
			int port;
			if (!HostCheck.TryParse(host, out address, out port)) {
				throw new ArgumentException("Invalid host " + host);
			}
			// A null item means registration; anything else is a per-player sync path.
			string path = item == null
				? "/bgfc3/register"
				: "/bgfc3/sync/" + this.PlayerId.ToString(CultureInfo.InvariantCulture)
					+ "/" + item;
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
				"http://" + address + ":" + port + path);
			request.Method = method;
			// Ten seconds for the response and for each stream read or write.
			request.Timeout = request.ReadWriteTimeout = (int)Timeout.TotalMilliseconds;
			// The LAN host is addressed directly, never through a system proxy.
			request.Proxy = null;
			// Each request uses its own connection.
			request.KeepAlive = false;
			if (body != null) {
				// The length must be set before the request stream is opened.
				request.ContentLength = body.Length;
				using (Stream stream = request.GetRequestStream()) {
					stream.Write(body, 0, body.Length);
				}
			}
			return request;
		}

		byte[] Send(string host, string method, string item, byte[] body,
				out HttpStatusCode status) {
			HttpWebResponse response;
			try {
				response = (HttpWebResponse)this.Request(host, method, item, body, out _)
					.GetResponse();
			} catch (WebException error) when (error.Response is HttpWebResponse answered) {
				response = answered;
			}
			using (response)
			using (MemoryStream content = new MemoryStream()) {
				status = response.StatusCode;
				response.GetResponseStream().CopyTo(content);
				return content.ToArray();
			}
		}

		public sealed class Summary {
			public uint PlayerId;
			public string Nickname;
			public ulong Xp;
			public DateTime? LastSync;

			public override string ToString() {
				// For example "player1  ·  12,345 XP", followed by "  ·  synced" and the day once
				// synced.
				string text = (this.Nickname == null ? "" : this.Nickname + "  ·  ")
					+ this.Xp.ToString("N0", CultureInfo.InvariantCulture) + " XP";
				return this.LastSync == null ? text : text + "  ·  synced "
					+ this.LastSync.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
			}
		}
	}

	public sealed class SyncRefusedException : Exception {
		public SyncRefusedException(string message) : base(message) {}
	}
}
