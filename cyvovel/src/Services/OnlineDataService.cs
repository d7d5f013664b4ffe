/*
 * Serves RMC protocol 106 requests that fetch, store, purge and batch-read rows of typed fields.
 * Every table is held in memory under one lock and each changed table is written to its own file;
 * when that write fails, the in-memory change is rolled back. Handle parses the request and
 * dispatches to Fetch, Store, Purge or Batch, then wraps the result as an RMC success or error.
 * Store snapshots the table and feeds each written row to the per-player statistics sync, which
 * keeps one JSON file per owner. MergePlayerStats folds statistics from another host into that
 * file and back into the tables, and both paths notify affected players through Notify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using cyvovel.Quazal;
using cyvovel.Sync;

namespace cyvovel.Services
{
	/// <summary>
	/// Online data service (protocol 106): tables of typed field rows, kept in memory and
	/// persisted per table as table-&lt;id&gt;.bin. Player statistics of the synced tables are
	/// mirrored to one file per player so that they can be merged with other hosts.
	/// </summary>
	public sealed class OnlineDataService
	{
		/// <summary>
		/// Protocol number matched in Handle; 0x6A is 106.
		/// </summary>
		public const int Protocol = 0x6A;
		/// <summary>
		/// Table that Batch includes in its answer even when the player has no row in it.
		/// </summary>
		public const uint ProfileTable = 18;

		// QuazalTypes.VariableType
		private const byte TypeInt32 = 1;
		private const byte TypeInt64 = 2;
		private const byte TypeText = 4;
		private const byte TypeBinary = 6;
		private const byte TypeList = 7;

		// Condition operators
		private const byte OperatorEqual = 1;
		private const byte OperatorNotEqual = 2;
		private const byte OperatorGreater = 3;
		private const byte OperatorGreaterOrEqual = 4;
		private const byte OperatorLess = 5;
		private const byte OperatorLessOrEqual = 6;
		private const byte OperatorIn = 7;

		// QuazalTypes.ActionMod
		private const byte ActionSet = 0;
		private const byte ActionAdd = 1;

		// Sent to clients when a table was changed
		public const uint DataChangedNotification = 1003000;

		/// <summary>
		/// Tables whose stores notify the player named in client_id; MergePlayerStats also notifies
		/// only for these tables.
		/// </summary>
		private static readonly HashSet<uint> StatisticTables = new HashSet<uint> { 6, 7, 8, 15 };
		/// <summary>
		/// Tables Batch reads, in this order, each answered with the requester's own rows.
		/// </summary>
		private static readonly uint[] BatchTables = { 0, 2, 13, 16, 17, 18, 19 };

		/// <summary>
		/// Guards _tables, _nextId, _players and _unknownActions; every request and sync entry
		/// point takes it.
		/// </summary>
		private readonly object _lock = new object();
		private readonly string _directory;
		/// <summary>
		/// Maps a table id to its rows; a row is a list of fields kept in the order they were first
		/// put. A missing table is created on its first store.
		/// </summary>
		private readonly Dictionary<uint, List<List<Field>>> _tables = new Dictionary<uint, List<List<Field>>>();
		private readonly PlaylistCatalog _playlists;
		/// <summary>
		/// Action/type pairs already logged by Modified, so each unknown pair is logged once.
		/// </summary>
		private readonly HashSet<string> _unknownActions = new HashSet<string>();
		private readonly Func<DateTime> _now;
		/// <summary>
		/// One counter for all tables, so ids handed out by Store are unique across tables; the
		/// constructor raises it above every stored id.
		/// </summary>
		private uint _nextId = 1;

		/// <summary>
		/// Delivers notification 1003000 to the client behind a PID; returns false if it could
		/// not be delivered.
		/// </summary>
		public Func<uint, byte[], bool> Notify { get; set; }

		/// <summary>
		/// Without a directory nothing is loaded and Save keeps the tables in memory only.
		/// Otherwise every table-&lt;n&gt;.bin is read. A file whose suffix is not a number is
		/// skipped, and one that cannot be parsed is logged and left out, so the service still
		/// starts.
		/// </summary>
		public OnlineDataService(string directory, Func<DateTime> now = null, PlaylistCatalog playlists = null)
		{
			_playlists = playlists ?? PlaylistCatalog.Load(null);
			_directory = directory;
			_now = now ?? (() => DateTime.UtcNow);

			if (_directory == null)
				return;

			Directory.CreateDirectory(_directory);
			foreach (string file in Directory.GetFiles(_directory, "table-*.bin"))
			{
				uint table;
				// Example: table-17.bin gives table 17, while table-x.bin fails the parse and is
				// skipped.
				if (!uint.TryParse(Path.GetFileNameWithoutExtension(file).Substring("table-".Length),
					out table))
					continue;

				try
				{
					byte[] data = File.ReadAllBytes(file);
					int position = 0;
					_tables[table] = ReadRows(data, ref position);
					// Rows holding nothing but an id and a time stamp carry no data.
					_tables[table].RemoveAll(row =>
						row.TrueForAll(field => field.Name == "id" || field.Name == "unixtimestamp")
					);

					// Example: stored ids 3 and 7 leave _nextId at 8, so new ids do not collide
					// with loaded ones.
					foreach (List<Field> row in _tables[table])
					{
						Field id = Find(row, "id");
						if (id != null)
							_nextId = Math.Max(_nextId, id.Int32 + 1);
					}
				}
				catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is IndexOutOfRangeException)
				{
					Log.Warning("online data: " + file + " not read: " + ex.Message);
				}
			}

			Log.Info("online data: " + _tables.Count + " table(s) in " + _directory);
		}

		/// <summary>
		/// Numeric columns per stored row of a table at the time of the call.
		/// </summary>
		public List<Dictionary<string, ulong>> NumericSnapshot(uint table)
		{
			// Values are copied into new dictionaries under the lock, so the caller can use them
			// after the stored rows change. Text and binary fields are left out, and an unknown
			// table gives an empty list.
			lock (_lock)
			{
				var result = new List<Dictionary<string, ulong>>();
				List<List<Field>> rows;
				if (_tables.TryGetValue(table, out rows))
				{
					foreach (List<Field> row in rows)
					{
						var values = new Dictionary<string, ulong>(StringComparer.Ordinal);
						foreach (Field field in row)
							if (field.IsNumber)
								values[field.Name] = field.Number;
						result.Add(values);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Moves rows owned by one player number (pid or client_id) to another; returns the
		/// number of rows changed.
		/// </summary>
		public int Rekey(uint oldPid, uint newPid)
		{
			int moved = 0;
			lock (_lock)
			{
				foreach (var entry in _tables)
				{
					// Count before this table, so the save below runs only for tables in which a
					// row changed.
					int movedHere = moved;
					foreach (List<Field> row in entry.Value)
					{
						bool touched = false;
						for (int i = 0; i < row.Count; i++)
							if ((row[i].Name == "pid" || row[i].Name == "client_id") &&
								row[i].IsNumber && row[i].Number == oldPid)
							{
								// Renumbered keeps the field's type and action and only swaps the
								// number. A row with both pid and client_id equal to oldPid is
								// counted once.
								row[i] = row[i].Renumbered(newPid);
								touched = true;
							}
						if (touched)
							moved++;
					}

					// A failed write is only logged, and the moved rows stay moved in memory.
					if (moved > movedHere && !Save(entry.Key, entry.Value))
						Log.Warning("online data: table " + entry.Key + " not written after moving PID " + oldPid);
				}
			}
			if (moved > 0)
				Log.Info("online data: " + moved + " row(s) moved from PID " + oldPid + " to " + newPid);
			return moved;
		}

		/// <summary>
		/// Handles one request of protocol 106; null means the method is not handled.
		/// </summary>
		public byte[] Handle(PrudpConnection connection, RmcRequest request)
		{
			// Other protocols and unknown methods return null so another handler can take them.
			if (request.Protocol != Protocol)
				return null;

			try
			{
				byte[] result;
				switch (request.Method)
				{
					case 1: result = Fetch(connection, request.Parameters); break;
					case 2: result = Store(connection, request.Parameters); break;
					case 3: result = Purge(connection, request.Parameters); break;
					case 4: result = Batch(connection, request.Parameters); break;
					default: return null;
				}
				// A method returning null, as Batch does with unexpected parameters, is treated as
				// not handled.
				return result == null ? null : Rmc.Success(Protocol, request.CallId, request.Method, result);
			}
			catch (RejectedException ex)
			{
				Log.Warning(connection + ": online data method " + request.Method +
					" rejected: " + ex.Message);
				// The request is answered with the exception's code instead of a success.
				return Rmc.Error(Protocol, request.CallId, ex.Code);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException)
			{
				// Truncated or malformed parameters surface from the readers as ArgumentException
				// or IndexOutOfRangeException, and the request is left unanswered here.
				Log.Warning(connection + ": online data method " + request.Method +
					" not understood: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Method 1: the rows of a table that match the conditions, projected to the requested
		/// columns, optionally sorted and limited. Table 1 is the playlist catalog.
		/// </summary>
		private byte[] Fetch(PrudpConnection connection, byte[] parameters)
		{
			// Parameters in order: table, column count and names, conditions, row limit, order-by
			// column, then order (1 is descending, anything else ascending).
			int position = 0;
			uint table = ReadU32(parameters, ref position);
			var columns = new List<string>();
			for (uint i = ReadU32(parameters, ref position); i > 0; i--)
				columns.Add(ReadString(parameters, ref position));
			List<Field> conditions = ReadFields(parameters, ref position);
			uint rowCount = ReadU32(parameters, ref position);
			string orderBy = ReadString(parameters, ref position);
			uint order = ReadU32(parameters, ref position);
			// Checked before taking the lock, so an unsupported condition is rejected without
			// touching the tables.
			CheckConditions(table, conditions);

			var result = new List<List<Field>>();
			lock (_lock)
			{
				List<List<Field>> rows;
				// Catalog rows come from _playlists, not _tables, which is why Store and Purge
				// refuse table 1.
				if (table == 1)
					rows = _playlists.Rows();
				else if (!_tables.TryGetValue(table, out rows))
					rows = new List<List<Field>>();
				foreach (List<Field> row in rows)
					if (Matches(row, conditions))
						result.Add(Project(row, columns));
			}

			// Sorting runs outside the lock on the projected copies. Values compare by Number and
			// a missing order column sorts as 0, so the column must be among the projected ones
			// for the order to mean anything. List.Sort is not stable, so equal values may come
			// back in any order.
			if (!string.IsNullOrEmpty(orderBy))
				result.Sort((a, b) =>
				{
					Field fa = Find(a, orderBy), fb = Find(b, orderBy);
					int compare = (fa == null ? 0UL : fa.Number).CompareTo(fb == null ? 0UL : fb.Number);
					return order == 1 ? -compare : compare;
				});
			// A limit of 0 means no limit. Example: 10 matches with a limit of 3 keep the first 3
			// after sorting.
			if (rowCount > 0 && result.Count > rowCount)
				result.RemoveRange((int)rowCount, result.Count - (int)rowCount);

			Log.Info(connection + ": online data fetch table " + table + " (" + conditions.Count + " condition(s)) -> " + result.Count + " row(s)");
			return WriteRows(new QuazalWriter(), result).ToArray();
		}

		/// <summary>
		/// Method 2: adds or overwrites rows by their key fields, ADD actions add to the stored
		/// numbers; the output holds the assigned ids or the time stamps, as the requested return
		/// column says.
		/// </summary>
		private byte[] Store(PrudpConnection connection, byte[] parameters)
		{
			// Parameters: table, rows, return column, then a flag that is read and not used.
			int position = 0;
			uint table = ReadU32(parameters, ref position);
			if (table == 1)
				throw new RejectedException(Rmc.CoreInvalidArgument, "playlist catalog is read-only");
			List<List<Field>> rows = ReadRows(parameters, ref position);
			string returnColumn = ReadString(parameters, ref position);
			ReadU32(parameters, ref position); // doReturn

			var result = new List<Field>();
			var pidsStatted = new HashSet<uint>();
			// One time stamp for every row of this request.
			uint now = UnixTime();
			bool writes = false;

			lock (_lock)
			{
				List<List<Field>> rowsStored;
				if (!_tables.TryGetValue(table, out rowsStored))
					_tables[table] = rowsStored = new List<List<Field>>();

				// Kept to undo the store if the table cannot be written.
				var snapshot = Copy(rowsStored);
				// Ids reserved during a failed store are handed back with the rollback.
				uint nextIdSnapshot = _nextId;

				var syncedPids = new HashSet<uint>();
				// Must run before the loop. A player with no statistics file is then built from
				// the tables as they were before this write, so RecordSync can count the write's
				// rise. Sync errors are only logged through TrySync and never fail the store.
				TrySync(() => PrepareSync(table, rows));

				foreach (List<Field> row in rows)
				{
					// An empty row is not stored and does not count as a write; with return column
					// id it only reserves the next id.
					if (row.Count == 0)
					{
						// An empty row only reserves an id.
						if (returnColumn == "id")
							result.Add(Field.Int("id", _nextId++));
						continue;
					}

					writes = true;
					// Keys: the flagged key fields plus medal_id on table 17.
					var keys = row.FindAll(f => f.Key != 0 || IsExtraKey(table, f));
					// client_id names the player whose statistics the row holds, which may differ
					// from the caller.
					Field clientId = Find(row, "client_id");
					if (clientId != null && clientId.Number != connection.Pid)
					{
						if (row.Exists(f => f.ModifyAction == ActionAdd))
							Log.Info(connection + ": online data table " + table +
								": adds to the statistics of client_id " + clientId.Number);
					}
					// The range check keeps the cast from truncating a 64-bit client_id; only
					// statistic tables lead to a notification.
					if (clientId != null && clientId.Number <= uint.MaxValue &&
						StatisticTables.Contains(table))
						pidsStatted.Add((uint)clientId.Number);
					// Without key fields a row never matches a stored one and is always appended.
					List<Field> existing = keys.Count > 0
						? rowsStored.Find(r => SameKey(r, keys))
						: null;
					if (existing == null)
					{
						existing = new List<Field>();
						rowsStored.Add(existing);
						// An id is made only for a new keyless row that has no id of its own, and
						// only when ids are asked for; otherwise nothing is returned for this row.
						if (returnColumn == "id" && keys.Count == 0 && Find(row, "id") == null)
						{
							Field id = Field.Int("id", _nextId++);
							existing.Add(id);
							result.Add(id);
						}
					}
					// The row as it was, for RecordSync to compare against.
					List<Field> rowBefore = new List<Field>(existing);
					foreach (Field field in row)
						Put(existing, Modified(existing, field, table));
					Field stamp = Field.Int("unixtimestamp", now);
					// Every written row gets the request's time stamp, replacing any earlier one.
					Put(existing, stamp);

					if (returnColumn == "unixtimestamp")
						result.Add(stamp);

					TrySync(() =>
					{
						uint owner = RecordSync(table, rowBefore, existing);
						if (owner != 0)
							syncedPids.Add(owner);
					});
				}

				// On a failed write the table and the id counter go back to their snapshots. The
				// cached statistics of players recorded in this store are dropped. Their files
				// have not been written yet, so the next use reads them again without this store's
				// share.
				if (writes && !Save(table, rowsStored))
				{
					_tables[table] = snapshot;
					_nextId = nextIdSnapshot;
					foreach (uint pid in syncedPids)
						_players.Remove(pid);
					throw new RejectedException(Rmc.CoreException,
						"table " + table + " not written; store undone");
				}
				// Player files are written only after the table write has succeeded.
				SaveSync(syncedPids);
			}

			// Counted for the log only.
			int added = 0;
			foreach (List<Field> row in rows)
				added += row.FindAll(f => f.ModifyAction == ActionAdd).Count;
			Log.Info(connection + ": online data store table " + table + ": " + rows.Count +
				" row(s)" + (added > 0 ? ", " + added + " value(s) added" : ""));

			// Notifications are sent after the lock is released. The payload carries the caller's
			// PID, notification 1003000 and the table, followed by zero and empty trailing values.
			foreach (uint pid in pidsStatted)
			{
				if (Notify == null)
					break;

				byte[] notification = new QuazalWriter()
					.U32(connection.Pid)
					.U32(DataChangedNotification)
					.U32(table)
					.U32(0)
					.String("")
					.U32(0)
					.ToArray();
				if (Notify(pid, notification))
					Log.Info(connection + ": online data table " + table + " changed -> PID " + pid);
			}

			// The answer lists the assigned ids or time stamps in row order; with any other return
			// column it is an empty list.
			return WriteFields(new QuazalWriter(), result).ToArray();
		}

		/// <summary>
		/// Method 3: removes the rows of a table that match the conditions.
		/// </summary>
		private byte[] Purge(PrudpConnection connection, byte[] parameters)
		{
			// Parameters: table, then conditions. Conditions are matched as in Fetch, so an empty
			// list removes every row.
			int position = 0;
			uint table = ReadU32(parameters, ref position);
			if (table == 1)
				throw new RejectedException(Rmc.CoreInvalidArgument, "playlist catalog is read-only");
			List<Field> conditions = ReadFields(parameters, ref position);
			CheckConditions(table, conditions);

			int removed = 0;
			lock (_lock)
			{
				List<List<Field>> rows;
				if (_tables.TryGetValue(table, out rows))
				{
					var snapshot = Copy(rows);
					removed = rows.RemoveAll(row => Matches(row, conditions));
					// The file is written only when rows were removed; an unknown table removes
					// nothing and still succeeds.
					if (removed > 0 && !Save(table, rows))
					{
						_tables[table] = snapshot;
						throw new RejectedException(Rmc.CoreException,
							"table " + table + " not written; purge undone");
					}
				}
			}

			Log.Info(connection + ": online data purge table " + table + " -> " + removed +
				" row(s) removed");
			// An empty body, which Handle wraps as a success.
			return new byte[0];
		}

		/// <summary>
		/// Method 4, the login batch: the requester's own rows of each batch table; the profile
		/// table is always part of the answer, other tables only with rows.
		/// </summary>
		private byte[] Batch(PrudpConnection connection, byte[] parameters)
		{
			// Anything other than exactly four bytes holding 0 returns null, so Handle treats the
			// call as not handled.
			if (parameters.Length != 4 || BitConverter.ToUInt32(parameters, 0) != 0U)
				return null;

			var result = new List<KeyValuePair<uint, List<List<Field>>>>();
			lock (_lock)
			{
				foreach (uint table in BatchTables)
				{
					var rows = new List<List<Field>>();
					List<List<Field>> stored;
					if (_tables.TryGetValue(table, out stored))
						foreach (List<Field> row in stored)
						{
							// client_id is preferred over pid as the owner; rows with neither are
							// never sent.
							Field owner = Find(row, "client_id") ?? Find(row, "pid");
							if (owner == null || owner.Number != connection.Pid)
								continue;
							// Copied because the rows are written out after the lock is released.
							rows.Add(new List<Field>(row));
						}
					if (rows.Count > 0 || table == ProfileTable)
						result.Add(new KeyValuePair<uint, List<List<Field>>>(table, rows));
				}
			}

			// Layout: part count, then for each part the table id and its rows.
			var writer = new QuazalWriter().U32((uint)result.Count);
			var parts = new List<string>();
			foreach (KeyValuePair<uint, List<List<Field>>> part in result)
			{
				WriteRows(writer.U32(part.Key), part.Value);
				parts.Add(part.Key + ": " + part.Value.Count);
			}
			Log.Info(connection + ": online data login batch: table(s) " + string.Join(", ", parts));
			return writer.ToArray();
		}

		/// <summary>
		/// Writes one table through a temporary file that then replaces the stored one.
		/// </summary>
		private bool Save(uint table, List<List<Field>> rows)
		{
			// Without a directory the tables live in memory only and every save succeeds.
			if (_directory == null)
				return true;

			string path = Path.Combine(_directory, "table-" + table + ".bin");
			string temp = path + ".tmp";
			try
			{
				byte[] data = WriteRows(new QuazalWriter(), rows).ToArray();
				// The data goes to a temporary file first, and Flush(true) pushes it to disk
				// before the swap, so the stored file is only replaced by a fully written one.
				using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					stream.Write(data, 0, data.Length);
					stream.Flush(true);
				}

				// File.Replace needs an existing target, so the first save of a table moves the
				// file instead.
				if (File.Exists(path))
					File.Replace(temp, path, null);
				else
					File.Move(temp, path);
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				Log.Warning("online data: " + path + " not written: " + ex.Message);
				// A leftover temp file is removed where possible; the false result makes the
				// caller roll back.
				try
				{
					if (File.Exists(temp))
						File.Delete(temp);
				}
				catch (Exception cleanup) when (cleanup is IOException || cleanup is UnauthorizedAccessException)
				{
				}
				return false;
			}
		}

		/// <summary>
		/// New list per row, same Field objects.
		/// </summary>
		private static List<List<Field>> Copy(List<List<Field>> rows)
		{
			return rows.ConvertAll(row => new List<Field>(row));
		}

		/// <summary>
		/// Rejects conditions whose operator and type cannot be evaluated.
		/// </summary>
		private static void CheckConditions(uint table, List<Field> conditions)
		{
			// Every condition must pass Field.IsSupported; the first that does not rejects the
			// whole request with CoreInvalidArgument.
			foreach (Field condition in conditions)
				if (!Field.IsSupported(condition))
					throw new RejectedException(Rmc.CoreInvalidArgument, "table " + table + ": condition on " +
						condition.Name + " with operator " + condition.Operator + " and type " +
						condition.Type + " not supported");
		}

		private uint UnixTime()
		{
			// Seconds since 1970 UTC from the injected clock, truncated to uint.
			return (uint)(_now() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		/// <summary>
		/// All conditions must hold. A row missing a condition's column fails it, and an empty
		/// condition list matches every row.
		/// </summary>
		private static bool Matches(List<Field> row, List<Field> conditions)
		{
			foreach (Field condition in conditions)
			{
				Field value = Find(row, condition.Name);
				if (value == null || !value.Matches(condition))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Key columns besides the flagged ones: medal_id on table 17.
		/// </summary>
		private static bool IsExtraKey(uint table, Field field)
		{
			return table == 17 && field.Name == "medal_id";
		}

		/// <summary>
		/// Compares both Number and Text, so numeric and text keys both decide. A row missing a key
		/// field never matches.
		/// </summary>
		private static bool SameKey(List<Field> row, List<Field> keys)
		{
			foreach (Field key in keys)
			{
				Field value = Find(row, key.Name);
				if (value == null || value.Number != key.Number ||
					!string.Equals(value.Text, key.Text, StringComparison.Ordinal))
					return false;
			}
			return true;
		}

		private static List<Field> Project(List<Field> row, List<string> columns)
		{
			// No columns requested: the whole row, copied as the answer is written outside the lock
			if (columns.Count == 0)
				return new List<Field>(row);

			// Requested columns the row lacks are left out, and the row keeps its own field order.
			return row.FindAll(field => columns.Contains(field.Name));
		}

		private static Field Find(List<Field> row, string name)
		{
			// Ordinal, case-sensitive name match; the first field of that name wins.
			return row.Find(field => string.Equals(field.Name, name, StringComparison.Ordinal));
		}

		/// <summary>
		/// Resolves a request field: an ADD on a numeric field adds to the stored value instead
		/// of replacing it; other unknown actions replace the value.
		/// </summary>
		private Field Modified(List<Field> row, Field field, uint table)
		{
			// SET keeps the request field as it is.
			if (field.ModifyAction == ActionSet)
				return field;

			if (field.ModifyAction != ActionAdd || !field.IsNumber)
			{
				// The HashSet keeps this message to once per action/type pair.
				if (_unknownActions.Add(field.ModifyAction + "/" + field.Type))
					Log.Info("online data: table " + table + ": modify action " + field.ModifyAction +
						" on " + field.Name + " (type " + field.Type + ") not known; the value is replaced");
				return field;
			}

			Field stored = Find(row, field.Name);
			// Example: stored 5 and ADD 3 give 8. With no stored number, the added value itself is
			// stored. On an Int32 field, WithNumber keeps only the low 32 bits of the sum.
			ulong value = stored != null && stored.IsNumber ? stored.Number + field.Number : field.Number;
			return field.WithNumber(value);
		}

		/// <summary>
		/// Replaces the field of the same name or appends it.
		/// </summary>
		private static void Put(List<Field> row, Field field)
		{
			// Replacing keeps the field's position, so the column order of a row stays stable.
			int index = row.FindIndex(f => string.Equals(f.Name, field.Name, StringComparison.Ordinal));
			if (index >= 0)
				row[index] = field;
			else
				row.Add(field);
		}

		private static QuazalWriter WriteFields(QuazalWriter writer, List<Field> fields)
		{
			// Fields are written from Raw, their exact wire image, so stored and returned fields
			// carry the same bytes as received or built.
			writer.U32((uint)fields.Count);
			foreach (Field field in fields)
				writer.Bytes(field.Raw);
			return writer;
		}

		private static QuazalWriter WriteRows(QuazalWriter writer, List<List<Field>> rows)
		{
			writer.U32((uint)rows.Count);
			foreach (List<Field> row in rows)
				WriteFields(writer, row);
			return writer;
		}

		/// <summary>
		/// Count-prefixed list of fields.
		/// </summary>
		private static List<Field> ReadFields(byte[] data, ref int position)
		{
			var result = new List<Field>();
			for (uint i = ReadU32(data, ref position); i > 0; i--)
				result.Add(Field.Parse(data, ref position));
			return result;
		}

		/// <summary>
		/// Count-prefixed list of rows, each a field list; the same layout is used on the wire and
		/// in the table files.
		/// </summary>
		private static List<List<Field>> ReadRows(byte[] data, ref int position)
		{
			var result = new List<List<Field>>();
			for (uint i = ReadU32(data, ref position); i > 0; i--)
				result.Add(ReadFields(data, ref position));
			return result;
		}

		/// <summary>
		/// BitConverter reads in machine byte order. A read past the end throws ArgumentException,
		/// which Handle and the constructor catch.
		/// </summary>
		private static uint ReadU32(byte[] data, ref int position)
		{
			if (position + 4 > data.Length)
				throw new ArgumentException("truncated at " + position);
			uint value = BitConverter.ToUInt32(data, position);
			position += 4;
			return value;
		}

		private static int ReadU16(byte[] data, ref int position)
		{
			if (position + 2 > data.Length)
				throw new ArgumentException("truncated at " + position);
			ushort value = BitConverter.ToUInt16(data, position);
			position += 2;
			return value;
		}

		private static byte[] Slice(byte[] data, ref int position, int length)
		{
			if (position + length > data.Length)
				throw new ArgumentException("truncated at " + position);
			byte[] result = new byte[length];
			Array.Copy(data, position, result, 0, length);
			position += length;
			return result;
		}

		private static string ReadString(byte[] data, ref int position)
		{
			int length = ReadU16(data, ref position);
			byte[] raw = Slice(data, ref position, length);
			// The length counts a terminating byte that is dropped, so a length of 6 gives five
			// characters. A length of 0 gives null, not an empty string.
			return length == 0 ? null : Encoding.UTF8.GetString(raw, 0, length - 1);
		}

		#region Player statistics sync

		/// <summary>
		/// Directory with one statistics file per player; with no directory the sync is off.
		/// </summary>
		public string PlayersDirectory { get; set; }

		/// <summary>
		/// This host's statistics share id.
		/// </summary>
		public string HostId { get; set; }

		/// <summary>
		/// Cache of player statistics by PID, filled by Player and cleared for a PID when a store
		/// is rolled back.
		/// </summary>
		private readonly Dictionary<uint, PlayerStats> _players = new Dictionary<uint, PlayerStats>();

		/// <summary>
		/// Synced tables and the column that holds the owning player.
		/// </summary>
		public static readonly Dictionary<uint, string> SyncedTables = new Dictionary<uint, string>
		{
			{ 0, "pid" }, { 2, "pid" }, { 13, "pid" }, { 16, "pid" }, { 17, "pid" },
			{ 6, "client_id" }, { 8, "client_id" }, { 15, "client_id" }, { 18, "client_id" },
		};

		/// <summary>
		/// In these tables numeric fields are counters, and each host records rises under its own
		/// share; other fields, and all fields of other tables, are stored as values.
		/// </summary>
		private static readonly HashSet<uint> CounterTables = new HashSet<uint> { 6, 8 };

		private const string Timestamp = "unixtimestamp";

		/// <summary>
		/// A copy of the player's statistics, or null if the sync is off or the number is not a
		/// player's.
		/// </summary>
		public PlayerStats GetPlayerStats(uint pid)
		{
			// The JSON round trip hands out a copy, so the caller cannot change the cached
			// statistics.
			if (!SyncOn || !Accounts.IsPlayerId(pid))
				return null;

			lock (_lock)
				return PlayerStats.Parse(Player(pid).ToJson());
		}

		/// <summary>
		/// Merges a player's statistics from another host and applies the merge to the stored
		/// tables; changed statistic tables are notified (1003000) to the player.
		/// </summary>
		public PlayerStats MergePlayerStats(uint pid, PlayerStats incoming)
		{
			// Unlike the store path, errors here reach the caller.
			if (!SyncOn || !Accounts.IsPlayerId(pid))
				throw new ArgumentException("no statistics sync for PID " + pid);

			var changedTables = new HashSet<uint>();
			PlayerStats merged;
			lock (_lock)
			{
				PlayerStats local = Player(pid);
				merged = PlayerStats.Merge(local, incoming);
				// Nothing is written when the merge adds nothing, as judged by canonical form. The
				// file is written before the cache and the tables are updated, so the tables
				// follow what is on disk.
				if (merged.Canonical() != local.Canonical())
				{
					WritePlayer(merged);
					_players[pid] = merged;
					Apply(merged, changedTables);
				}
			}

			Log.Info("statistics sync: PID " + pid + ": merged" +
				(changedTables.Count > 0 ? ", tables " + string.Join(",", changedTables) + " updated"
					: ", nothing new"));

			// Sent after the lock, only for statistic tables among the changed ones, with the
			// player as both sender and receiver.
			foreach (uint table in changedTables)
				if (Notify != null && StatisticTables.Contains(table))
					Notify(pid, new QuazalWriter()
						.U32(pid)
						.U32(DataChangedNotification)
						.U32(table)
						.U32(0)
						.String("")
						.U32(0)
						.ToArray());

			// Another copy, independent of the cache.
			return PlayerStats.Parse(merged.ToJson());
		}

		/// <summary>
		/// Loads the statistics of the owners of rows about to be written, before the rows
		/// change.
		/// </summary>
		private void PrepareSync(uint table, List<List<Field>> rows)
		{
			if (!SyncOn || !SyncedTables.ContainsKey(table))
				return;

			foreach (List<Field> row in rows)
			{
				uint pid;
				// Player() loads or builds the statistics; its result is not needed here.
				if (OwnerOf(table, row, out pid))
					Player(pid);
			}
		}

		/// <summary>
		/// Records what a write contributes: the rise of every counter field and the values of
		/// the other fields. Returns the owner if the statistics changed, otherwise 0.
		/// </summary>
		private uint RecordSync(uint table, List<Field> before, List<Field> after)
		{
			uint pid;
			// Rows of unsynced tables, or rows without a player owner, contribute nothing.
			if (!SyncOn || !SyncedTables.ContainsKey(table) || !OwnerOf(table, after, out pid))
				return 0;

			PlayerStats stats = Player(pid);
			string rowKey = RowKeyOf(table, after);
			bool changed = false;
			var values = new List<StatField>();
			foreach (Field field in after)
			{
				// Identity fields and the time stamp are not statistics.
				if (IsRowIdentity(table, field) || field.Name == Timestamp)
					continue;

				if (CounterTables.Contains(table) && field.IsNumber)
				{
					Field previous = Find(before, field.Name);
					ulong previousValue = previous != null && previous.IsNumber ? previous.Number : 0U;
					// Only a rise is recorded. Before 10 and after 14 add 4 under this host; a
					// drop or an equal value adds nothing. A new field counts from 0.
					if (field.Number > previousValue)
					{
						stats.Add(table, rowKey, field.Name, HostId, field.Number - previousValue);
						changed = true;
					}
				}
				else
				{
					values.Add(ToStat(field));
				}
			}

			if (values.Count > 0)
			{
				ValueRow stored = stats.Get(table, rowKey);
				// Values are compared as a whole row by their canonical strings, so an unchanged
				// write leaves the statistics alone.
				string now = string.Join(",", values.Select(f => f.Canonical()));
				if (stored == null ||
					string.Join(",", stored.Fields.Select(f => f.Canonical())) != now)
				{
					stats.Set(table, rowKey, HostId, values);
					changed = true;
				}
			}

			return changed ? pid : 0;
		}

		/// <summary>
		/// Sync failures are logged and swallowed so that a store never fails because of its
		/// statistics.
		/// </summary>
		private static void TrySync(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidDataException ||
				ex is ArgumentException || ex is System.Runtime.Serialization.SerializationException ||
				ex is OverflowException || ex is UnauthorizedAccessException)
			{
				Log.Warning("statistics sync: " + ex.Message);
			}
		}

		private void SaveSync(IEnumerable<uint> pids)
		{
			foreach (uint pid in pids)
			{
				PlayerStats stats;
				// A PID without cached statistics has nothing to write.
				if (!_players.TryGetValue(pid, out stats))
					continue;

				try
				{
					WritePlayer(stats);
				}
				catch (IOException ex)
				{
					Log.Warning("statistics sync: " + PlayerFile(pid) + " not written: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// The cached statistics of a player; read from the player's file, or made from this
		/// host's tables when there is no file yet.
		/// </summary>
		private PlayerStats Player(uint pid)
		{
			PlayerStats stats;
			// Cached statistics win over the file.
			if (_players.TryGetValue(pid, out stats))
				return stats;

			string file = PlayerFile(pid);
			if (File.Exists(file))
			{
				stats = PlayerStats.Read(file);
				// A file naming another player raises InvalidDataException; in Store, TrySync only
				// logs it.
				if (stats.PlayerId != pid)
					throw new InvalidDataException(file + " is the file of player " + stats.PlayerId);
			}
			else
			{
				// With no file yet, the current tables become the starting statistics, written at
				// once so later calls read the same file.
				stats = FromTables(pid);
				WritePlayer(stats);
				Log.Info("statistics sync: PID " + pid + ": file made from this host's tables (share legacy-" + HostId + ")");
			}

			_players[pid] = stats;
			return stats;
		}

		/// <summary>
		/// Statistics of a player built from the stored rows of the synced tables: counters
		/// under the share legacy-&lt;host&gt;, values under this host.
		/// </summary>
		private PlayerStats FromTables(uint pid)
		{
			var stats = new PlayerStats(pid);
			// Existing counter totals go in as one amount under a share separate from this host's.
			// The totals then equal the stored values, and rises recorded later under HostId add
			// on top.
			string host = "legacy-" + HostId;
			foreach (KeyValuePair<uint, string> spec in SyncedTables)
			{
				List<List<Field>> rows;
				if (!_tables.TryGetValue(spec.Key, out rows))
					continue;

				foreach (List<Field> row in rows)
				{
					uint owner;
					if (!OwnerOf(spec.Key, row, out owner) || owner != pid)
						continue;

					string rowKey = RowKeyOf(spec.Key, row);
					var values = new List<StatField>();
					foreach (Field field in row)
					{
						if (IsRowIdentity(spec.Key, field) || field.Name == Timestamp)
							continue;

						if (CounterTables.Contains(spec.Key) && field.IsNumber)
						{
							// Zero counters are not recorded.
							if (field.Number > 0)
								stats.Add(spec.Key, rowKey, field.Name, host, field.Number);
						}
						else
						{
							values.Add(ToStat(field));
						}
					}

					if (values.Count > 0)
						stats.Set(spec.Key, rowKey, HostId, values);
				}
			}
			return stats;
		}

		/// <summary>
		/// Writes the merged statistics into the tables - only rows whose values changed,
		/// stamped with unixtimestamp; one write per changed table with rollback on failure.
		/// </summary>
		private void Apply(PlayerStats stats, HashSet<uint> changedTables)
		{
			uint now = UnixTime();
			// Sorted ordinal so rows are visited in a fixed order; the set is reused for every
			// table.
			var rowKeys = new SortedSet<string>(StringComparer.Ordinal);
			foreach (KeyValuePair<uint, string> spec in SyncedTables)
			{
				uint table = spec.Key;
				string tableKey = table.ToString(CultureInfo.InvariantCulture);
				rowKeys.Clear();
				Dictionary<string, Dictionary<string, Dictionary<string, ulong>>> counterRows;
				// Row keys come from both counters and values; a table with neither is skipped.
				if (stats.Counters.TryGetValue(tableKey, out counterRows))
					rowKeys.UnionWith(counterRows.Keys);
				Dictionary<string, ValueRow> values;
				if (stats.Values.TryGetValue(tableKey, out values))
					rowKeys.UnionWith(values.Keys);
				if (rowKeys.Count == 0)
					continue;

				List<List<Field>> rows;
				if (!_tables.TryGetValue(table, out rows))
					_tables[table] = rows = new List<List<Field>>();
				// Restored if this table cannot be written; tables saved earlier in the loop keep
				// their changes.
				var saved = Copy(rows);

				bool tableChanged = false;
				foreach (string rowKey in rowKeys)
				{
					bool changed = false;
					// A row with no match is created with its owner and key fields, and counts as
					// a change.
					List<Field> row = FindRow(table, rows, stats.PlayerId, rowKey);
					if (row == null)
					{
						row = NewRow(table, stats.PlayerId, rowKey);
						rows.Add(row);
						changed = true;
					}

					Dictionary<string, Dictionary<string, ulong>> counters;
					if (counterRows != null && counterRows.TryGetValue(rowKey, out counters))
						foreach (string name in counters.Keys)
						{
							// The stored number is set to the total over all shares. Renumbered
							// keeps the stored field's type and action; a missing or non-numeric
							// field is replaced by a new field.
							ulong total = stats.Total(table, rowKey, name);
							Field stored = Find(row, name);
							if (stored == null || !stored.IsNumber || stored.Number != total)
							{
								Put(row, stored != null && stored.IsNumber
									? stored.Renumbered(total)
									: MakeField(name, stored != null && stored.Type == TypeInt64 ? TypeInt64 : TypeInt32, 0,
										total.ToString(CultureInfo.InvariantCulture)));
								changed = true;
							}
						}

					ValueRow valueRow;
					if (values != null && values.TryGetValue(rowKey, out valueRow))
						foreach (StatField value in valueRow.Fields)
						{
							Field stored = Find(row, value.Name);
							// The stored key byte is kept, so a value update does not change which
							// fields identify the row.
							Field next = MakeField(value.Name, value.Type, stored != null ? stored.Key : (byte)0, value.Value);
							if (stored == null || !SameField(stored, next))
							{
								Put(row, next);
								changed = true;
							}
						}

					// Only changed rows get a new time stamp.
					if (changed)
						Put(row, Field.Int(Timestamp, now));
					tableChanged |= changed;
				}

				if (tableChanged)
				{
					if (!Save(table, rows))
					{
						_tables[table] = saved;
						// The IOException reaches the caller of MergePlayerStats; by then the
						// player file has already been written.
						throw new IOException("table " + table + " not written");
					}
					changedTables.Add(table);
				}
			}
		}

		/// <summary>
		/// The owning PID of a row: the owner column of this table, only if it holds a player
		/// number.
		/// </summary>
		private bool OwnerOf(uint table, List<Field> row, out uint pid)
		{
			pid = 0;
			string column;
			if (!SyncedTables.TryGetValue(table, out column))
				return false;

			Field field = Find(row, column);
			// The number must fit a uint and be a player id; otherwise the row has no owner for
			// the sync.
			if (field == null || !field.IsNumber || field.Number > uint.MaxValue || !Accounts.IsPlayerId((uint)field.Number))
				return false;

			pid = (uint)field.Number;
			return true;
		}

		private static bool IsRowIdentity(uint table, Field field)
		{
			// The owner column, flagged keys and medal_id on table 17 identify a row rather than
			// hold statistics.
			return field.Name == SyncedTables[table] || field.Key != 0 || IsExtraKey(table, field);
		}

		private static string RowKeyOf(uint table, List<Field> row)
		{
			// Only numeric identity fields other than the owner make up the key; text keys take no
			// part.
			return PlayerStats.RowKey(row.Where(f => IsRowIdentity(table, f) &&
				f.Name != SyncedTables[table] && f.IsNumber).Select(f => new KeyValuePair<string, ulong>(f.Name, f.Number)));
		}

		private static List<KeyValuePair<string, ulong>> ParseRowKey(string rowKey)
		{
			var result = new List<KeyValuePair<string, ulong>>();
			// An empty key means a row identified by its owner alone.
			if (string.IsNullOrEmpty(rowKey))
				return result;
			// Parts are name=value joined by ';', with digits only: medal_id=5;level=2 gives two
			// pairs. A part without a name or with a non-numeric value throws
			// InvalidDataException.
			foreach (string part in rowKey.Split(';'))
			{
				int separator = part.IndexOf('=');
				ulong value;
				if (separator <= 0 || !ulong.TryParse(part.Substring(separator + 1),
					NumberStyles.None, CultureInfo.InvariantCulture, out value))
					throw new InvalidDataException("row key " + rowKey);
				result.Add(new KeyValuePair<string, ulong>(part.Substring(0, separator), value));
			}
			return result;
		}

		private static List<Field> FindRow(uint table, List<List<Field>> rows, uint pid, string rowKey)
		{
			List<KeyValuePair<string, ulong>> wanted = ParseRowKey(rowKey);
			foreach (List<Field> row in rows)
			{
				Field owner = Find(row, SyncedTables[table]);
				// The parsed key is rebuilt through PlayerStats.RowKey, so both sides are compared
				// in the same form.
				if (owner != null && owner.IsNumber && owner.Number == pid &&
					RowKeyOf(table, row) == PlayerStats.RowKey(wanted))
					return row;
			}
			return null;
		}

		private static List<Field> NewRow(uint table, uint pid, string rowKey)
		{
			// The owner field is made as Int32 with key flag 1.
			var row = new List<Field> { MakeField(SyncedTables[table], TypeInt32, 1, pid.ToString(CultureInfo.InvariantCulture)) };
			foreach (KeyValuePair<string, ulong> part in ParseRowKey(rowKey))
			{
				// On table 17, medal_id stays unflagged because IsExtraKey already treats it as a
				// key by name; every other key field is flagged.
				byte key = (byte)(table == 17 && part.Key == "medal_id" ? 0 : 1);
				// Example: 5000000000 exceeds uint.MaxValue and becomes Int64, while 42 stays
				// Int32.
				row.Add(MakeField(part.Key, part.Value > uint.MaxValue ? TypeInt64 : TypeInt32,
					key, part.Value.ToString(CultureInfo.InvariantCulture)));
			}
			return row;
		}

		private static bool SameField(Field a, Field b)
		{
			// Different types never count as the same field, even with equal numbers.
			if (a.Type != b.Type)
				return false;
			if (a.IsNumber)
				return a.Number == b.Number;
			if (a.Type == TypeText)
				return string.Equals(a.Text, b.Text, StringComparison.Ordinal);
			return a.Buffer.SequenceEqual(b.Buffer);
		}

		private static StatField ToStat(Field field)
		{
			string value;
			if (field.IsNumber)
				value = field.Number.ToString(CultureInfo.InvariantCulture);
			else if (field.Type == TypeText)
				value = field.Text;
			else
				value = Convert.ToBase64String(field.Buffer);
			return new StatField { Name = field.Name, Type = field.Type, Value = value };
		}

		/// <summary>
		/// An ordinary field with the given type, key and value.
		/// </summary>
		private static Field MakeField(string name, byte type, byte key, string value)
		{
			// Header: name, type, key, operator Equal, the byte 1 and action SET. Then come the
			// 16-byte number block, the text and the buffer, the layout Field.Parse reads.
			var writer = new QuazalWriter().String(name).U8(type).U8(key).U8(OperatorEqual).U8(1).U8(ActionSet);
			// The value string is parsed for the type, and uint.Parse throws OverflowException for
			// a number above uint.MaxValue in an Int32 field.
			if (type == TypeInt32)
				writer.U32(uint.Parse(value, CultureInfo.InvariantCulture)).U64(0).U32(0).U16(0).U16(0);
			else if (type == TypeInt64)
				writer.U32(0).U64(ulong.Parse(value, CultureInfo.InvariantCulture)).U32(0).U16(0).U16(0);
			else if (type == TypeText)
				writer.U32(0).U64(0).U32(0).String(value ?? "").U16(0);
			else
			{
				byte[] data = Convert.FromBase64String(value ?? "");
				// The buffer length is written as a U16, so more than 65535 bytes cannot be
				// stored.
				if (data.Length > ushort.MaxValue)
					throw new InvalidDataException(name + ": " + data.Length + " bytes");
				writer.U32(0).U64(0).U32(0).U16(0).U16((ushort)data.Length).Bytes(data);
			}
			int position = 0;
			// Parsed back so that Raw and the typed members agree.
			return Field.Parse(writer.ToArray(), ref position);
		}

		private string PlayerFile(uint pid)
		{
			// One file per player, named <pid>.json.
			return Path.Combine(PlayersDirectory, pid.ToString(CultureInfo.InvariantCulture) + ".json");
		}

		private void WritePlayer(PlayerStats stats)
		{
			Directory.CreateDirectory(PlayersDirectory);
			stats.Write(PlayerFile(stats.PlayerId));
		}

		/// <summary>
		/// The sync runs only with both a players directory and a host id.
		/// </summary>
		private bool SyncOn { get { return PlayersDirectory != null && HostId != null; } }

		#endregion

		/// <summary>
		/// Rejected request: answered with this error code.
		/// </summary>
		private sealed class RejectedException : Exception
		{
			/// <summary>
			/// Error code passed to Rmc.Error.
			/// </summary>
			public readonly uint Code;
			public RejectedException(uint code, string message) : base(message) { Code = code; }
		}

		/// <summary>
		/// A typed field of a row or condition, kept with its exact wire image.
		/// </summary>
		public sealed class Field
		{
			public string Name;
			public byte Type;
			public byte Key;
			public byte Operator;
			public byte ModifyAction;
			public uint Int32;
			public ulong Int64;
			public string Text;
			public byte[] Buffer;
			/// <summary>
			/// The exact bytes the field was parsed from, written back unchanged by WriteFields.
			/// </summary>
			public byte[] Raw;

			public static Field Parse(byte[] data, ref int position)
			{
				int start = position;
				var field = new Field();
				field.Name = ReadString(data, ref position);
				// Five header bytes: type, key, operator, one byte not read into a member, then
				// action.
				field.Type = data[position + 0];
				field.Key = data[position + 1];
				field.Operator = data[position + 2];
				field.ModifyAction = data[position + 4];
				position += 5;
				// A 16-byte number block: Int32 at offset 0, Int64 at 4, and the last four bytes
				// kept only in Raw.
				field.Int32 = BitConverter.ToUInt32(data, position + 0);
				field.Int64 = BitConverter.ToUInt64(data, position + 4);
				position += 16;
				field.Text = ReadString(data, ref position);
				int length = ReadU16(data, ref position);
				field.Buffer = Slice(data, ref position, length);
				// Raw covers everything from the name to the end of the buffer.
				field.Raw = new byte[position - start];
				Array.Copy(data, start, field.Raw, 0, field.Raw.Length);
				return field;
			}

			public static Field Int(string name, uint value)
			{
				var writer = new QuazalWriter();
				writer.String(name).U8(TypeInt32).U8(0).U8(OperatorEqual).U8(1).U8(ActionSet);
				// The Int32 value, then twelve zero bytes, fill the number block; empty text and
				// an empty buffer follow.
				writer.U32(value).U32(0).U32(0).U32(0).U16(0).U16(0);
				int position = 0;
				return Parse(writer.ToArray(), ref position);
			}

			public static Field String(string name, string value)
			{
				var writer = new QuazalWriter();
				writer.String(name).U8(TypeText).U8(0).U8(OperatorEqual).U8(1).U8(ActionSet);
				writer.U32(0).U64(0).U32(0).String(value).U16(0);
				int position = 0;
				return Parse(writer.ToArray(), ref position);
			}

			/// <summary>
			/// Same field with a different unsigned numeric value and the SET action (ADD
			/// results).
			/// </summary>
			public Field WithNumber(ulong value)
			{
				// Cloning leaves this field unchanged.
				byte[] raw = (byte[])Raw.Clone();
				int position = 0;
				ReadString(raw, ref position);
				// After the name, offset 4 is the action; the number block starts at 5, with Int64
				// at 9.
				raw[position + 4] = ActionSet;
				if (Type == TypeInt64)
					BitConverter.GetBytes(value).CopyTo(raw, position + 9);
				else
					BitConverter.GetBytes((uint)value).CopyTo(raw, position + 5);
				int offset = 0;
				return Parse(raw, ref offset);
			}

			/// <summary>
			/// Same field with a different unsigned numeric value, the action unchanged.
			/// </summary>
			public Field Renumbered(ulong value)
			{
				// Unlike WithNumber, the action byte stays as it is, so an ADD field remains an
				// ADD.
				byte[] raw = (byte[])Raw.Clone();
				int position = 0;
				ReadString(raw, ref position);
				if (Type == TypeInt64)
					BitConverter.GetBytes(value).CopyTo(raw, position + 9);
				else
					BitConverter.GetBytes((uint)value).CopyTo(raw, position + 5);
				int offset = 0;
				return Parse(raw, ref offset);
			}

			/// <summary>
			/// Whether a condition's operator can be evaluated on its type: the six comparisons
			/// and IN.
			/// </summary>
			public static bool IsSupported(Field condition)
			{
				switch (condition.Operator)
				{
					// IN takes a list of 4-byte numbers
					case OperatorIn: return condition.Type == TypeList;

					case OperatorEqual:
					case OperatorNotEqual:
						// Equality also works on text, binary and list values.
						return condition.IsNumber || condition.Type == TypeText ||
							condition.Type == TypeBinary || condition.Type == TypeList;

					case OperatorGreater:
					case OperatorGreaterOrEqual:
					case OperatorLess:
					case OperatorLessOrEqual:
						return condition.IsNumber;
				}
				return false;
			}

			/// <summary>
			/// Evaluates a condition against this field: the comparisons 1-6 and IN (7).
			/// </summary>
			public bool Matches(Field condition)
			{
				switch (condition.Operator)
				{
					// IN: true if one of the 4-byte numbers of the list equals the field.
					case OperatorIn:
					{
						if (!IsNumber)
							return false;
						// The list buffer is read as 4-byte numbers, and trailing bytes short of
						// four are ignored. Example: a buffer holding 3 and 9 matches a field of
						// 9.
						for (int i = 0; i + 4 <= condition.Buffer.Length; i += 4)
							if (Number == BitConverter.ToUInt32(condition.Buffer, i))
								return true;
						return false;
					}
					case OperatorEqual:
						return SameValue(condition);
					case OperatorNotEqual:
						return !SameValue(condition);
					case OperatorGreater:
						return IsNumber && Number > condition.Number;
					case OperatorGreaterOrEqual:
						return IsNumber && Number >= condition.Number;
					case OperatorLess:
						return IsNumber && Number < condition.Number;
					case OperatorLessOrEqual:
						return IsNumber && Number <= condition.Number;
				}

				return false;
			}

			private bool SameValue(Field other)
			{
				// Numbers compare by value across Int32 and Int64; a number never equals a
				// non-number.
				if (IsNumber || other.IsNumber)
					return IsNumber && other.IsNumber && Number == other.Number;

				if (Type != other.Type)
					return false;
				if (Type == TypeText)
					return string.Equals(Text, other.Text, StringComparison.Ordinal);

				// Binary and list values compare byte by byte.
				if (Buffer.Length != other.Buffer.Length)
					return false;
				for (int i = 0; i < Buffer.Length; i++)
					if (Buffer[i] != other.Buffer[i])
						return false;
				return true;
			}

			public bool IsNumber { get { return Type == TypeInt32 || Type == TypeInt64; } }
			/// <summary>
			/// Int32 is widened for every type except Int64.
			/// </summary>
			public ulong Number { get { return Type == TypeInt64 ? Int64 : Int32; } }
		}
	}
}
