using System.Linq;

namespace evraDex.Core {
	public static class Nickname {
		public const int MinLength = 2;
		public const int MaxLength = 20;
		// Punctuation allowed besides ASCII letters and digits.
		public const string Punctuation = "_-.";

		// Null when the nickname may be stored and sent, otherwise the first
		// problem, worded for the player.
		public static string Validate(string nickname) {
			nickname = nickname ?? "";
			if (nickname.Length < MinLength || nickname.Length > MaxLength) {
				return MinLength + "–" + MaxLength + " characters";
			}
			bool allowed = nickname.All(c =>
				(c < 128 && char.IsLetterOrDigit(c)) || Punctuation.IndexOf(c) >= 0);
			if (!allowed) {
				return "Only A–Z, 0–9 and " + string.Join(" ", Punctuation.ToCharArray())
					+ " (no spaces)";
			}
			// Compared ignoring case, so "tracking" is refused too.
			if (string.Equals(nickname, "Tracking", System.StringComparison.OrdinalIgnoreCase)) {
				return "\"Tracking\" is reserved";
			}
			return null;
		}
	}
}
