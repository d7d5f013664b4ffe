using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace evraDex.Core {
	public static class HostCheck {
		// The LAN host as LauncherSettings.Host holds it: an IPv4 address in dotted form with an
		// optional ":port", else 80, the server's default HttpPort. False for anything else, names
		// included.
		public static bool TryParse(string host, out IPAddress address, out int port) {
			address = null;
			port = 80;
			Match match = Regex.Match(host ?? "", "^([0-9]{1,3})\\.([0-9]{1,3})\\.([0-9]{1,3})\\.([0-9]{1,3})(?::([0-9]{1,5}))?$");
			if (!match.Success) {
				return false;
			}
			byte[] octets = new byte[4];
			for (int i = 0; i < 4; i++) {
				if (!byte.TryParse(match.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out octets[i])) {
					return false;
				}
			}
			if (match.Groups[5].Success) {
				port = int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture);
				if (port < 1 || port > 65535) {
					return false;
				}
			}
			address = new IPAddress(octets);
			return true;
		}
	}
}
