/*
 * Walks one launcher session from end to end. It loads the settings from ROOT, validates the
 * nickname, and takes either the given address or the one LocalNetwork chooses with the saved play
 * network preferred. It then starts the embedded host below ROOT/server, pushes the player's data
 * to it and saves the chosen values back. The finally block stops the host whether the push
 * succeeds or throws.
 */
using System;
using System.IO;
using System.Net;
using cyvovel.Services;
using evraDex.Core;

// A launcher's round in short: settings, nickname, LAN address, the embedded host and the push of
// the player's data to it.
//   mono evraDex.Example.exe ROOT NICKNAME [ADDRESS]
static class Example {
	static int Main(string[] args) {
		if (args.Length < 2) {
			Console.Error.WriteLine("usage: evraDex.Example ROOT NICKNAME [ADDRESS]");
			return 2;
		}
		string root = args[0], nickname = args[1];
		LauncherSettingsStore store = new LauncherSettingsStore(root);
		LauncherSettings settings = store.Load();

		string problem = Nickname.Validate(nickname);
		if (problem != null) {
			Console.WriteLine("nickname " + nickname + ": " + problem);
			return 1;
		}

		IPAddress address;
		if (args.Length > 2) {
			// IPAddress.Parse throws on bad text rather than returning null.
			address = IPAddress.Parse(args[2]);
		} else {
			var adapters = LocalNetwork.ListAdapters();
			foreach (AddressCandidate adapter in adapters) {
				Console.WriteLine("adapter " + adapter.Address + " " + adapter.Name + " (" + adapter.Description + ")");
			}
			address = LocalNetwork.Choose(adapters, settings.PlayNetwork)?.Address;
		}
		Console.WriteLine("address: " + (address?.ToString() ?? "none"));
		if (address == null) {
			return 1;
		}

		LanHost host = new LanHost(Path.Combine(root, "server"));
		host.Label = nickname;
		host.Start(address, settings.Diagnostics);
		try {
			Console.WriteLine("discovery: " + (host.DiscoveryRunning ? "running" : "off"));
			// A saved id is reused when it passes IsPlayerId; otherwise ChooseStartId takes one
			// from ROOT's player folders or draws a fresh one.
			uint playerId = Accounts.IsPlayerId(settings.PlayerId) ? settings.PlayerId
				: PlayerDataSync.ChooseStartId(root, new Random(), out _);
			PlayerDataSync sync = new PlayerDataSync(root, playerId);
			// Wait blocks until the push is done, so the settings are only saved after it
			// succeeds.
			sync.PushAsync(address.ToString(), nickname).Wait();
			Console.WriteLine("PlayerID " + playerId + ": " + sync.Summarize());

			settings.Nickname = nickname;
			settings.PlayerId = playerId;
			settings.Host = address.ToString();
			settings.PlayNetwork = address.ToString();
			store.Save(settings);
		} finally {
			host.Stop();
		}
		return 0;
	}
}
