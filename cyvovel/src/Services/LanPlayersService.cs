/*
 * Builds the LAN player roster blob, and answers RMC protocol 102 method 3 by turning requested
 * platform ID byte strings back into player ids. Both paths start from Known(), which filters and
 * caps the accounts. Roster can narrow the list to the pids the online callback returns, and adds
 * each player's current session from GameSessionService. Handle matches the requested bytes
 * against PlatformId of each known player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using cyvovel.Quazal;

namespace cyvovel.Services {
  public sealed class LanPlayersService {
    private readonly Accounts _accounts;
    private readonly GameSessionService _sessions;
    private readonly Func<ICollection<uint>> _online;

    public LanPlayersService(Accounts accounts, GameSessionService sessions = null, Func<ICollection<uint>> online = null) {
      _accounts = accounts;
      _sessions = sessions;
      _online = online;
    }

    /// <summary>
    /// Returns the pid's bytes least significant first, dropping the zero high bytes, so 0x0102
    /// gives {0x02, 0x01}. Returns null whenever Accounts.HasPlatformId rejects the pid.
    /// </summary>
    public static byte[] PlatformId(uint pid) {
      if (!Accounts.HasPlatformId(pid)) return null;
      var bytes = new List<byte>();
      for (var rest = pid; rest != 0; rest >>= 8) bytes.Add((byte)(rest & 0xff));
      return bytes.ToArray();
    }

    // Names over 63 UTF-8 bytes are left out; more than 64 players only ship the first 64.
    private List<Account> Known() {
      var players = _accounts.Players().FindAll(a => Encoding.UTF8.GetByteCount(a.Name) <= 63);
      if (players.Count > 64) players.RemoveRange(64, players.Count - 64);
      return players;
    }

    public byte[] Roster() {
      var players = Known();
      // If the callback returns null it counts as an empty set, so the roster then lists no
      // players.
      if (_online != null) { var online = _online() ?? new uint[0]; players = players.FindAll(a => online.Contains(a.Pid)); }
      // Layout is ASCII "BGF2", then the player count, then pid, name, platform and session for
      // each player; the last two stay 0 when no session service is given.
      var w = new QuazalWriter().Bytes(Encoding.ASCII.GetBytes("BGF2")).U32((uint)players.Count);
      foreach (var player in players) {
        uint platform = 0, session = 0;
        if (_sessions != null) _sessions.CurrentSession(player.Pid, out platform, out session);
        w.U32(player.Pid).String(player.Name).U32(platform).U32(session);
      }
      return w.ToArray();
    }

    public byte[] Handle(PrudpConnection connection, RmcRequest request) {
      if (request.Protocol != 102 || request.Method != 3) return null;
      var reader = new QuazalReader(request.Parameters);
      var count = reader.U32();
      if (count > 64) return null;
      var wanted = new HashSet<string>(StringComparer.Ordinal);
      // Each entry is keyed by the hyphenated hex text of its raw bytes, so a match needs the
      // exact same bytes, and duplicate entries collapse.
      for (uint i = 0; i < count; i++) wanted.Add(BitConverter.ToString(reader.StringBytes()));
      // Leftover bytes after the declared strings reject the whole request with null.
      if (reader.Remaining != 0) return null;
      // The caller's own account is never returned.
      var found = Known().FindAll(a => a.Pid != connection.Pid && PlatformId(a.Pid) != null && wanted.Contains(BitConverter.ToString(PlatformId(a.Pid))));
      var response = new QuazalWriter().U32((uint)found.Count);
      foreach (var player in found) response.StringBytes(PlatformId(player.Pid)).U32(player.Pid);
      Log.Info(connection + ": LAN friend IDs: " + found.Count + " of " + count + " resolved");
      return Rmc.Success(102, request.CallId, request.Method, response.ToArray());
    }
  }
}
