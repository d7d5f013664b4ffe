/*
 * Answers protocol 109 method 10 with per-match performance samples for the requested players,
 * built from the rows of OnlineDataService.NumericSnapshot(7). The request holds a player count,
 * the player ids and a history limit. Rows are grouped per player by match_id, keeping the newest
 * row per match. The newest matches up to the limit are then emitted oldest first as eight-value
 * lists. Malformed input gives a core invalid-argument error rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyvovel.Quazal;

namespace cyvovel.Services {
  public sealed class LeaderboardService {
    public const int Protocol = 109;
    public const uint MaxPlayers = 32, MaxHistory = 50;
    private readonly OnlineDataService _data;

    public LeaderboardService(OnlineDataService data) {
      _data = data ?? throw new ArgumentNullException("data");
    }

    public byte[] Handle(PrudpConnection connection, RmcRequest request) {
      if (request.Protocol != Protocol || request.Method != 10) return null;
      try {
        var reader = new QuazalReader(request.Parameters);
        var players = reader.U32();
        // After the count, exactly 4 bytes per id plus 4 for the history field must remain; with 2
        // players that is 12 bytes.
        if (players > MaxPlayers || reader.Remaining != checked((int)players * 4 + 4))
          throw new InvalidDataException("invalid player list");
        // Duplicate ids collapse, so each player is reported at most once, in ascending id order.
        var ids = new HashSet<uint>();
        for (uint i = 0; i < players; i++) ids.Add(reader.U32());
        var history = Math.Min(reader.U32(), MaxHistory);
        var samples = new List<uint[]>();
        // Skips the snapshot entirely when there is nothing to report.
        var rounds = ids.Count == 0 || history == 0 ? new List<Dictionary<string, ulong>>() : _data.NumericSnapshot(7);
        foreach (var player in ids.OrderBy(id => id)) {
          var games = new Dictionary<uint, Dictionary<string, ulong>>();
          foreach (var row in rounds)
            if (row.ContainsKey("client_id") && Get(row, "client_id") == player && row.ContainsKey("match_id") && Get(row, "match_id") != 0 && Get(row, "match_id") <= uint.MaxValue) {
              var game = (uint)Get(row, "match_id");
              Dictionary<string, ulong> known;
              // On equal timestamps the later row in the snapshot replaces the earlier one.
              if (!games.TryGetValue(game, out known) || Get(row, "unixtimestamp") >= Get(known, "unixtimestamp")) games[game] = row;
            }
          // Takes the newest entries (higher match_id first on a timestamp tie), then reverses
          // them so the output runs oldest to newest.
          foreach (var row in games.Values.OrderByDescending(r => Get(r, "unixtimestamp")).ThenByDescending(r => Get(r, "match_id")).Take((int)history).Reverse()) {
            var playtime = Get(row, "playtime");
            var kills = Get(row, "kills");
            // Sample order is player, match, xp and tp scaled by 6000 per playtime, kills per
            // death times 100 with deaths floored at 1, then clamped kills, assists and headshots.
            // For example, xp 500 over playtime 3000 gives 1000, and 3 kills with 0 deaths give
            // 300.
            samples.Add(new[] { player, (uint)Get(row, "match_id"), Ratio(Get(row, "xp"), playtime, 6000), Ratio(Get(row, "tp"), playtime, 6000), Ratio(kills, Math.Max(1UL, Get(row, "deaths")), 100), Clamp(kills), Clamp(Get(row, "kills_assist")), Clamp(Get(row, "kills_headshot")) });
          }
        }
        var response = new QuazalWriter().U32((uint)samples.Count);
        // Each sample is written with its own length prefix, which is always 8 here.
        foreach (var sample in samples) { response.U32((uint)sample.Length); foreach (var value in sample) response.U32(value); }
        Log.Info(connection + ": performance history: " + ids.Count + " player(s), limit " + history + " -> " + samples.Count + " sample(s)");
        return Rmc.Success(Protocol, request.CallId, request.Method, response.ToArray());
      } catch (Exception exception) when (exception is EndOfStreamException || exception is InvalidDataException || exception is OverflowException || exception is ArgumentException) {
        Log.Warning(connection + ": performance history rejected: " + exception.Message);
        return Rmc.Error(Protocol, request.CallId, Rmc.CoreInvalidArgument);
      }
    }

    private static ulong Get(Dictionary<string, ulong> row, string name) {
      ulong value;
      return row.TryGetValue(name, out value) ? value : 0;
    }

    private static uint Clamp(ulong value) {
      return (uint)Math.Min(value, uint.MaxValue);
    }

    private static uint Ratio(ulong numerator, ulong denominator, uint scale) {
      // The math is done in decimal, so numerator times scale cannot overflow ulong. The result is
      // truncated and capped at uint.MaxValue, and a zero denominator yields 0.
      return denominator == 0 ? 0 : (uint)Math.Min(uint.MaxValue, decimal.Truncate((decimal)numerator * scale / denominator));
    }
  }
}
