using System.Globalization;
using Microsoft.Data.Sqlite;

namespace CynoTro.Sessions;

/// <summary>
/// The sessions store: sessions, their scans and the transfers that brought
/// them, in one SQLite file. Every write runs under one gate, so a check and
/// the insert it allows are a single step.
/// </summary>
public sealed class SessionDb
{
	private const string Columns = "id, name, mode, rule, code, created_at, closed_at, locked, source_device_id, "
		+ "source_operator, source_local_id, expected_count, notes, (SELECT COUNT(*) FROM scans WHERE session_id = sessions.id)";

	private readonly string _connectionString;
	private readonly object _gate = new();

	public SessionDb(string path)
	{
		_connectionString = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true }.ToString();
		Run(c => Exec(c, """
			CREATE TABLE IF NOT EXISTS sessions (
				id TEXT PRIMARY KEY, name TEXT NOT NULL, mode TEXT NOT NULL, rule INTEGER NOT NULL,
				code TEXT NOT NULL, created_at TEXT NOT NULL, closed_at TEXT, locked INTEGER NOT NULL DEFAULT 0,
				source_device_id TEXT, source_operator TEXT, source_local_id TEXT, expected_count INTEGER, notes TEXT);
			CREATE TABLE IF NOT EXISTS scans (
				session_id TEXT NOT NULL REFERENCES sessions(id) ON DELETE CASCADE, scan_id TEXT NOT NULL,
				value TEXT NOT NULL, canonical TEXT NOT NULL, kind TEXT NOT NULL, symbology TEXT,
				scanned_at TEXT NOT NULL, received_at TEXT NOT NULL, device_id TEXT, operator TEXT, seq INTEGER NOT NULL,
				PRIMARY KEY (session_id, scan_id));
			CREATE INDEX IF NOT EXISTS scans_value ON scans (session_id, canonical);
			CREATE TABLE IF NOT EXISTS transfers (
				id TEXT PRIMARY KEY, session_id TEXT NOT NULL REFERENCES sessions(id) ON DELETE CASCADE,
				device_id TEXT NOT NULL, started_at TEXT NOT NULL, ended_at TEXT, stored INTEGER NOT NULL DEFAULT 0,
				status TEXT NOT NULL);
			"""));
	}

	public Task<SessionRecord> CreateLiveSessionAsync(string name, DuplicateRule rule, int? expected, string? notes, Func<string> newCode)
		=> Task.FromResult(Run(c =>
		{
			var record = new SessionRecord(Guid.NewGuid().ToString("N"), name, "live", rule, newCode(), DateTime.UtcNow,
				null, false, null, null, null, expected, notes, 0);
			Insert(c, record);
			return record;
		}));

	/// <summary>A closed session's code stays taken, so it can never reach another session.</summary>
	public bool CodeInUse(string code)
		=> Run(c => Scalar(c, "SELECT COUNT(*) FROM sessions WHERE code = $a", code) > 0);

	public SessionRecord? FindLiveByCode(string code)
		=> Run(c => Query(c, $"SELECT {Columns} FROM sessions WHERE mode = 'live' AND code = $a", code).FirstOrDefault());

	public SessionRecord? GetSession(string id) => Run(c => Find(c, id));

	/// <summary>Every session, newest first.</summary>
	public IReadOnlyList<SessionRecord> AllSessions()
		=> Run(c => Query(c, $"SELECT {Columns} FROM sessions ORDER BY created_at DESC"));

	public Task CloseSessionAsync(string id)
		=> Task.FromResult(Run(c => Exec(c, "UPDATE sessions SET closed_at = $a WHERE id = $b AND closed_at IS NULL", Time(DateTime.UtcNow), id)));

	public Task SetLockedAsync(string id, bool locked)
		=> Task.FromResult(Run(c => Exec(c, "UPDATE sessions SET locked = $a WHERE id = $b", locked ? 1 : 0, id)));

	/// <summary>Removes the session; its scans and transfers go with it (CASCADE).</summary>
	public Task DeleteSessionAsync(string id)
		=> Task.FromResult(Run(c => Exec(c, "DELETE FROM sessions WHERE id = $a", id)));

	/// <summary>
	/// Stores one scan under the session's duplicate rule. A scan_id the session
	/// already holds is a redelivery and stores nothing. A sync upload may still
	/// fill a closed session; a locked one takes nothing.
	/// </summary>
	public Task<StoreResult> RecordScanAsync(ScanRow row, bool sync = false)
		=> Task.FromResult(Run(c =>
		{
			var session = Find(c, row.SessionId);
			StoreResult Result(StoreStatus status, string? reason = null) => new(status,
				Scalar(c, "SELECT COUNT(*) FROM scans WHERE session_id = $a", row.SessionId),
				Scalar(c, "SELECT COUNT(*) FROM scans WHERE session_id = $a AND device_id IS $b", row.SessionId, row.DeviceId),
				reason);

			if (session is null) return Result(StoreStatus.Rejected, "not_found");
			if (session.ClosedAt is not null && !sync) return Result(StoreStatus.Rejected, "closed");
			if (session.Locked) return Result(StoreStatus.Rejected, "locked");
			if (HasScan(c, row.SessionId, row.ScanId)) return Result(StoreStatus.Duplicate);

			var canonical = SessionRules.Canonical(row.Value);
			var held = session.Rule switch
			{
				DuplicateRule.UniqueInSession => Scalar(c,
					"SELECT COUNT(*) FROM scans WHERE session_id = $a AND canonical = $b", row.SessionId, canonical),
				DuplicateRule.UniqueByDevice => Scalar(c,
					"SELECT COUNT(*) FROM scans WHERE session_id = $a AND canonical = $b AND device_id IS $c",
					row.SessionId, canonical, row.DeviceId),
				_ => 0,
			};
			if (held > 0) return Result(StoreStatus.Duplicate);

			Exec(c, """
				INSERT INTO scans (session_id, scan_id, value, canonical, kind, symbology, scanned_at, received_at, device_id, operator, seq)
				VALUES ($a, $b, $c, $d, $e, $f, $g, $h, $i, $j, $k)
				""", row.SessionId, row.ScanId, row.Value, canonical, row.Kind, row.Symbology, Time(row.ScannedAt),
				Time(row.ReceivedAt ?? DateTime.UtcNow), row.DeviceId, row.Operator, row.Seq);
			return Result(StoreStatus.Stored);
		}));

	/// <summary>The session a device's pocket session already made here, else a new one nobody joins.</summary>
	public Task<SessionRecord> GetOrCreateSyncedSessionAsync(string name, DuplicateRule rule, DateTime createdAt,
		string deviceId, string op, string localId)
		=> Task.FromResult(Run(c =>
		{
			var existing = Query(c, $"SELECT {Columns} FROM sessions WHERE mode = 'synced' AND source_device_id = $a AND source_local_id = $b",
				deviceId, localId).FirstOrDefault();
			if (existing is not null) return existing;
			var record = new SessionRecord(Guid.NewGuid().ToString("N"), name, "synced", rule, "", createdAt,
				null, false, deviceId, op, localId, null, null, 0);
			Insert(c, record);
			return record;
		}));

	public Task<string> BeginTransferAsync(string sessionId, string deviceId)
		=> Task.FromResult(Run(c =>
		{
			var id = Guid.NewGuid().ToString("N");
			Exec(c, "INSERT INTO transfers (id, session_id, device_id, started_at, status) VALUES ($a, $b, $c, $d, 'open')",
				id, sessionId, deviceId, Time(DateTime.UtcNow));
			return id;
		}));

	public Task EndTransferAsync(string transferId, int stored, string status)
		=> Task.FromResult(Run(c => Exec(c, "UPDATE transfers SET ended_at = $a, stored = $b, status = $c WHERE id = $d",
			Time(DateTime.UtcNow), stored, status, transferId)));

	public HashSet<string> ExistingScanIds(string sessionId, IEnumerable<string> ids)
		=> Run(c => ids.Where(id => HasScan(c, sessionId, id)).ToHashSet());

	// ── helpers ──────────────────────────────────────────────────────

	private T Run<T>(Func<SqliteConnection, T> work)
	{
		lock (_gate)
		{
			using var c = new SqliteConnection(_connectionString);
			c.Open();
			return work(c);
		}
	}

	private static SessionRecord? Find(SqliteConnection c, string id)
		=> Query(c, $"SELECT {Columns} FROM sessions WHERE id = $a", id).FirstOrDefault();

	private static bool HasScan(SqliteConnection c, string sessionId, string scanId)
		=> Scalar(c, "SELECT COUNT(*) FROM scans WHERE session_id = $a AND scan_id = $b", sessionId, scanId) > 0;

	private static void Insert(SqliteConnection c, SessionRecord s)
		=> Exec(c, """
			INSERT INTO sessions (id, name, mode, rule, code, created_at, closed_at, locked, source_device_id,
				source_operator, source_local_id, expected_count, notes)
			VALUES ($a, $b, $c, $d, $e, $f, $g, $h, $i, $j, $k, $l, $m)
			""", s.Id, s.Name, s.Mode, (int)s.Rule, s.Code, Time(s.CreatedAt), s.ClosedAt is { } t ? Time(t) : null,
			s.Locked ? 1 : 0, s.SourceDeviceId, s.SourceOperator, s.SourceLocalId, s.ExpectedCount, s.Notes);

	private static SqliteCommand Command(SqliteConnection c, string sql, object?[] args)
	{
		var cmd = c.CreateCommand();
		cmd.CommandText = sql;
		for (int i = 0; i < args.Length; i++)
			cmd.Parameters.AddWithValue("$" + (char)('a' + i), args[i] ?? DBNull.Value);
		return cmd;
	}

	private static int Exec(SqliteConnection c, string sql, params object?[] args)
	{
		using var cmd = Command(c, sql, args);
		return cmd.ExecuteNonQuery();
	}

	private static int Scalar(SqliteConnection c, string sql, params object?[] args)
	{
		using var cmd = Command(c, sql, args);
		return Convert.ToInt32(cmd.ExecuteScalar());
	}

	private static List<SessionRecord> Query(SqliteConnection c, string sql, params object?[] args)
	{
		using var cmd = Command(c, sql, args);
		using var r = cmd.ExecuteReader();
		var list = new List<SessionRecord>();
		while (r.Read())
		{
			list.Add(new SessionRecord(
				r.GetString(0), r.GetString(1), r.GetString(2), (DuplicateRule)r.GetInt32(3), r.GetString(4),
				ParseTime(r.GetString(5)), r.IsDBNull(6) ? null : ParseTime(r.GetString(6)), r.GetInt32(7) != 0,
				r.IsDBNull(8) ? null : r.GetString(8), r.IsDBNull(9) ? null : r.GetString(9),
				r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetInt32(11),
				r.IsDBNull(12) ? null : r.GetString(12), r.GetInt32(13)));
		}
		return list;
	}

	private static string Time(DateTime t) => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

	private static DateTime ParseTime(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
