using System;
using System.IO;
using System.Runtime.Serialization;

namespace evraDex.Core {
	// The launcher's settings, stored as launcher.json.
	[DataContract]
	public sealed class LauncherSettings {
		[DataMember(Name = "nickname")]
		public string Nickname { get; set; } = "";
		[DataMember(Name = "host")]
		public string Host { get; set; } = "";
		[DataMember(Name = "gameDirectory")]
		public string GameDirectory { get; set; } = "";
		[DataMember(Name = "playNetwork")]
		public string PlayNetwork { get; set; } = "";
		[DataMember(Name = "ubisoftSaveDirectory")]
		public string UbisoftSaveDirectory { get; set; } = "";
		[DataMember(Name = "diagnostics")]
		public bool Diagnostics { get; set; }
		[DataMember(Name = "offline")]
		public bool Offline { get; set; }
		[DataMember(Name = "playerId")]
		public uint PlayerId { get; set; }
		// Null or absent means enabled: a settings file from before this
		// setting existed still checks.
		[DataMember(Name = "updateCheck", EmitDefaultValue = false)]
		public bool? UpdateCheck { get; set; }
		/// <summary>
		/// Null and true both enable; only an explicit false turns checks off.
		/// </summary>
		public bool UpdateCheckEnabled {
			get {
				return this.UpdateCheck != false;
			}
		}
		// Cached result of the last update check.
		[DataMember(Name = "updateCheckedAt", EmitDefaultValue = false)]
		public string UpdateCheckedAt { get; set; }
		[DataMember(Name = "latestVersion", EmitDefaultValue = false)]
		public string LatestVersion { get; set; }

		/// <summary>
		/// Data-contract deserialization runs no constructor or property initializer, so members
		/// absent from the file also arrive null here, not only explicit nulls.
		/// </summary>
		[OnDeserialized]
		void Fill(StreamingContext context) {
			// Explicit nulls in the file become empty strings.
			Nickname = Nickname ?? "";
			Host = Host ?? "";
			GameDirectory = GameDirectory ?? "";
			PlayNetwork = PlayNetwork ?? "";
			UbisoftSaveDirectory = UbisoftSaveDirectory ?? "";
		}
	}

	// Raised by Save when the settings file cannot be written. The message
	// contains the full file path.
	public sealed class SettingsException : Exception {
		public SettingsException(string message, Exception inner) : base(message, inner) {}
	}

	public sealed class LauncherSettingsStore {
		/// <summary>
		/// LanHost's default server directory also lies below this root.
		/// </summary>
		public static string DefaultRoot {
			get {
				return System.IO.Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"bgFC3");
			}
		}

		public LauncherSettingsStore(string root) {
			this.Root = root;
		}

		public string Root {
			get;
		}
		public string Path {
			get {
				return System.IO.Path.Combine(this.Root, "launcher.json");
			}
		}

		// A missing or unreadable file yields defaults, so it never blocks
		// starting the game.
		public LauncherSettings Load() {
			// Only I/O, permission and parse failures fall back to defaults; any other exception
			// propagates.
			try {
				if (!File.Exists(this.Path)) {
					return new LauncherSettings();
				}
				// A file holding only null reads as null and is treated like a missing one.
				return JsonFile.Read<LauncherSettings>(this.Path) ?? new LauncherSettings();
			} catch (Exception error) when (
				error is IOException || error is UnauthorizedAccessException
					|| error is SerializationException
			) {
				return new LauncherSettings();
			}
		}

		public void Save(LauncherSettings settings) {
			try {
				// The folder may not exist yet on first save.
				Directory.CreateDirectory(this.Root);
				JsonFile.Write(this.Path, settings);
			} catch (Exception error) when (
				error is IOException || error is UnauthorizedAccessException
					|| error is SerializationException
			) {
				throw new SettingsException(this.Path + ": " + error.Message, error);
			}
		}
	}
}
