using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace evraDex.Core {
	// One candidate address as Windows reports it; the inputs for choosing
	// the host address. An interface may carry several IPv4 addresses,
	// each with its own candidate.
	public sealed class AddressCandidate {
		public AddressCandidate(IPAddress address, bool hasGateway, bool isVirtual, long speed,
			string name = "", string description = "", IPAddress mask = null) {
			this.Address = address;
			this.HasGateway = hasGateway;
			this.IsVirtual = isVirtual;
			this.Speed = speed;
			this.Name = name ?? "";
			this.Description = description ?? "";
			this.Mask = mask ?? IPAddress.Parse("255.255.255.0");
		}
		public IPAddress Address {
			get;
		}
		public bool HasGateway {
			get;
		}
		public bool IsVirtual {
			get;
		}
		public long Speed {
			get;
		}
		// Diagnostics, next to the address, what an operator needs to tell
		// adapters apart.
		public string Name {
			get;
		}
		public string Description {
			get;
		}
		public IPAddress Mask {
			get;
		}
		// The subnet's directed broadcast.
		public IPAddress Broadcast {
			get {
				return LocalNetwork.DirectedBroadcast(this.Address, this.Mask);
			}
		}
	}

	public static class LocalNetwork {
		// Every usable IPv4 address, the launcher's recommendation first.
		public static List<AddressCandidate> ListAdapters() {
			List<AddressCandidate> adapters = EnumerateCandidates()
				.Where(c => IsUsable(c.Address))
				.ToList();
			AddressCandidate best = PickBest(adapters);
			// The others keep enumeration order.
			if (best != null) {
				adapters.Remove(best);
				adapters.Insert(0, best);
			}
			return adapters;
		}

		// What the launcher pre-selects: the recorded choice while it is
		// valid, otherwise the fresh recommendation.
		public static AddressCandidate Choose(IEnumerable<AddressCandidate> adapters, string savedAddress) {
			List<AddressCandidate> candidates = adapters.ToList();
			// A null, empty or no longer present saved address falls back to scoring.
			return candidates.FirstOrDefault(a => a.Address.ToString() == savedAddress)
				?? PickBest(candidates);
		}

		// The directed broadcast address of the subnet.
		public static IPAddress DirectedBroadcast(IPAddress address, IPAddress mask) {
			byte[] a = address.GetAddressBytes();
			byte[] m = mask.GetAddressBytes();
			byte[] result = new byte[4];
			for (int i = 0; i < 4; i++) {
				result[i] = (byte)(a[i] | (m[i] ^ 0xFF));
			}
			return new IPAddress(result);
		}

		public static string FindLanIPv4() {
			// PickBest filters unusable addresses itself; null when none is left.
			AddressCandidate best = PickBest(EnumerateCandidates());
			return best?.Address.ToString();
		}

		public static AddressCandidate PickBest(IEnumerable<AddressCandidate> candidates) {
			// Between equally scored adapters, the address the OS routes
			// outbound traffic from wins.
			return PickBest(candidates, RouteSource());
		}
		// The scoring proper is exposed with the route as a parameter, so it can
		// be tested without depending on the machine's routing table.
		internal static AddressCandidate PickBest(IEnumerable<AddressCandidate> candidates, IPAddress routeSource) {
			AddressCandidate best = null;
			int bestScore = int.MinValue;
			long bestSpeed = -1;
			foreach (AddressCandidate candidate in candidates.Where(c => IsUsable(c.Address))) {
				// Doubling keeps the route bonus below any one-point Score difference, so it only
				// separates equal scores: Score 6 becomes 12, or 13 for the route source.
				int score = Score(candidate) * 2 + (candidate.Address.Equals(routeSource) ? 1 : 0);
				// Tie-break on link speed: when two adapters look equally
				// plausible, the game host works best on the faster one.
				if (score > bestScore || (score == bestScore && candidate.Speed > bestSpeed)) {
					best = candidate;
					bestScore = score;
					bestSpeed = candidate.Speed;
				}
			}
			// Null when no candidate is usable, including for an empty input.
			return best;
		}
		// The source address the OS uses for outbound traffic; connecting a
		// UDP socket sends no packet. Null when there is no route at all.
		public static IPAddress RouteSource() {
			try {
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
					socket.Connect(new IPEndPoint(IPAddress.Parse("198.51.100.1"), 9));
					return ((IPEndPoint)socket.LocalEndPoint).Address;
				}
			} catch (SocketException) {
				return null;
			}
		}

		/// <summary>
		/// A virtual adapter with a gateway and a private address scores 4+2-3 = 3, beating a
		/// physical private one without gateway (2) but losing to one with it (6).
		/// </summary>
		internal static int Score(AddressCandidate candidate) {
			return (candidate.HasGateway ? 4 : 0)
				+ (IsPrivate(candidate.Address) ? 2 : 0)
				+ (candidate.IsVirtual ? -3 : 0);
		}

		internal static bool IsUsable(IPAddress address) {
			byte[] b = address.GetAddressBytes();
			return b[0] != 127 && !(b[0] == 169 && b[1] == 254);
		}

		internal static bool IsPrivate(IPAddress address) {
			byte[] b = address.GetAddressBytes();
			// The three private IPv4 ranges: 10/8, 172.16/12 and 192.168/16.
			return b[0] == 10
				|| (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
				|| (b[0] == 192 && b[1] == 168);
		}

		static readonly string[] VirtualAdapterHints = {
			"virtual", "vmware", "virtualbox", "hyper-v", "vethernet",
			"tap", "vpn", "wireguard", "loopback", "hamachi",
			"zerotier", "radmin"
		};

		internal static bool IsVirtualAdapter(string name, string description) {
			// Case-insensitive substring match over name and description together.
			string text = (name + " " + description).ToLowerInvariant();
			return VirtualAdapterHints.Any(hint => text.Contains(hint));
		}

		static List<AddressCandidate> EnumerateCandidates() {
			List<AddressCandidate> result = new List<AddressCandidate>();
			try {
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
					if (adapter.OperationalStatus != OperationalStatus.Up
							|| adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
						continue;
					}
					IPInterfaceProperties properties = adapter.GetIPProperties();
					bool hasGateway = properties.GatewayAddresses.Any(
						g => g.Address.AddressFamily == AddressFamily.InterNetwork
							&& !g.Address.Equals(IPAddress.Any));
					bool isVirtual = IsVirtualAdapter(adapter.Name, adapter.Description)
						|| adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel;
					// Every address an adapter carries is its own candidate.
					foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses) {
						if (unicast.Address.AddressFamily == AddressFamily.InterNetwork) {
							result.Add(new AddressCandidate(unicast.Address, hasGateway, isVirtual,
								adapter.Speed, adapter.Name, adapter.Description,
								unicast.IPv4Mask));
						}
					}
				}
			} catch (NetworkInformationException) {
				// Enumeration can fail transiently; what was found so far is
				// returned.
			}
			return result;
		}
	}
}
