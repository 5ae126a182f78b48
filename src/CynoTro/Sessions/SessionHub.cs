/*
 * Runs the session side of the agent: transports hand it one JSON message at a time, and it
 * replies with an anonymous object that the transport serializes. In-memory state is limited to
 * who is connected to each session (_members) and which sync transfers are open (_transfers);
 * rows, locks and codes live in SessionDb. A device must join a session before it can scan into
 * it. A sync runs as sync.begin, which returns a transfer_id, then any number of sync.batch calls
 * with that id, then sync.end, which retires the id. Member-visible changes are pushed to the
 * other connections through BroadcastAsync.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace CynoTro.Sessions;

/// <summary>
/// Live sessions (protocol v2): persisted lifecycle, join membership, duplicate
/// ledger, and integrity of redelivered transfers. Thread-safe.
/// </summary>
public sealed class SessionHub(SessionDb db)
{
    /// <summary>
    /// SyncBatch reads at most this many entries from one message; later entries are not read, and
    /// the ack's stored, dup and last_seq cover only the entries that were read.
    /// </summary>
    public const int MaxBatch = 200;

    public SessionDb Db => db;

    /// <summary>Devices one session will hold at once (trusted LAN — a ceiling, not auth).</summary>
    public int MaxDevicesPerSession { get; set; } = 25;

    // sessionId → (deviceId → client). Connections only; content is in the DB.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ISessionClient>> _members = new();

    // transferId → (session, deviceId, persisted-so-far).
    private readonly ConcurrentDictionary<string, (string Session, string Device, int Stored)> _transfers = new();

    public event Action<string>? OnLog;        // one line per thing that happened

    /// <summary>Fires when a session's numbers change (count moved, membership
    /// changed, locked/closed). UI state only — never content, never routing.</summary>
    public event Action<string>? SessionChanged;

    /// <summary>
    /// Counts connected devices, not rows, and gives 0 for an unknown session or one whose
    /// membership was dropped by CloseAsync or DeleteAsync.
    /// </summary>
    public int MembersOf(string sessionId)
        => _members.TryGetValue(sessionId, out var m) ? m.Count : 0;

    /// <summary>Creates a PC-hosted session with a fresh code that no other session uses.</summary>
    public Task<SessionRecord> CreateLiveAsync(
        string name, DuplicateRule rule, int? expected, string? notes)
        => db.CreateLiveSessionAsync(name, rule, expected, notes, () =>
        {
            // The database calls this generator; it tries up to 50 random codes against CodeInUse
            // and throws if every one is taken.
            for (int i = 0; i < 50; i++)
            {
                var c = SessionRules.NewCode();
                if (!db.CodeInUse(c)) return c;
            }
            throw new InvalidOperationException("Could not allocate a session code");
        });

    public async Task CloseAsync(string sessionId)
    {
        await db.CloseSessionAsync(sessionId);
        // The broadcast must run before the TryRemove below, because BroadcastAsync returns at
        // once when the session has no member entry, and then no member would hear "closed".
        await BroadcastAsync(sessionId, new { t = "session.event", session_id = sessionId, ev = "closed" });
        _members.TryRemove(sessionId, out _);   // connections are useless now; codes stay invalid
        SessionChanged?.Invoke(sessionId);
    }

    public async Task SetLockedAsync(string sessionId, bool locked)
    {
        await db.SetLockedAsync(sessionId, locked);
        await BroadcastAsync(sessionId, new { t = "session.event", session_id = sessionId, ev = locked ? "locked" : "unlocked" });
        SessionChanged?.Invoke(sessionId);
    }

    /// <summary>Removes a session and everything in it (CASCADE). Members are told it closed.</summary>
    public async Task DeleteAsync(string sessionId)
    {
        // Members are told first because removing the entry makes BroadcastAsync a no-op, and the
        // row is deleted last.
        await BroadcastAsync(sessionId, new { t = "session.event", session_id = sessionId, ev = "closed" });
        _members.TryRemove(sessionId, out _);
        await db.DeleteSessionAsync(sessionId);
        SessionChanged?.Invoke(sessionId);
    }

    /// <summary>Called by a transport when a device goes away. A newer connection of
    /// the same device, joined since, stays.</summary>
    public void ClientGone(ISessionClient client)
    {
        // A device may sit in several sessions, so every session is checked. The key-value
        // overload removes the entry only if it still holds this exact client, so a newer
        // connection that replaced it through a rejoin is kept.
        foreach (var (sid, members) in _members)
            if (members.TryRemove(KeyValuePair.Create(client.DeviceId, client)))
                SessionChanged?.Invoke(sid);
    }

    /// <summary>Dispatches one session verb; returns the reply, or null for unknown verbs.
    /// Broadcasts to other members of a session are fan-out (best effort).</summary>
    public async Task<object?> HandleAsync(JsonElement m, ISessionClient client)
    {
        var type = Str(m, "t");
        // A missing or non-string "t" gets the same null reply as an unknown verb.
        if (type is null) return null;
        try
        {
            switch (type)
            {
                case "session.join": return await Join(m, client);
                case "session.scan": return await Scan(m, client);
                case "session.leave": return Leave(m, client);
                case "sync.begin": return await SyncBegin(m, client);
                case "sync.batch": return await SyncBatch(m, client);
                case "sync.end": return await SyncEnd(m, client);
                default: return null;
            }
        }
        catch (Exception e)
        {
            OnLog?.Invoke($"✗ {type} from {client.DeviceId}: {e.Message}");
            // Any exception inside a verb becomes a reply named after the verb, for example
            // "sync.batch.error", and the exception message goes only to the log.
            return new { t = type + ".error", device_id = client.DeviceId, reason = "server_error" };
        }
    }

    // ── verbs ────────────────────────────────────────────────────────

    private async Task<object> Join(JsonElement m, ISessionClient client)
    {
        var code = Str(m, "code") ?? "";
        // Text that is not a valid code is never looked up and gets the same not_found reply as a
        // code with no session.
        var session = SessionRules.IsCode(code) ? db.FindLiveByCode(code) : null;
        if (session is null) return new { t = "session.error", device_id = client.DeviceId, reason = "not_found" };
        if (session.ClosedAt is not null) return new { t = "session.error", device_id = client.DeviceId, reason = "closed" };

        var members = _members.GetOrAdd(session.Id, _ => new());
        // A device that is already a member may rejoin even when the session is full; its entry is
        // then overwritten with the new connection.
        if (!members.ContainsKey(client.DeviceId) && members.Count >= MaxDevicesPerSession)
            return new { t = "session.error", device_id = client.DeviceId, reason = "full" };
        members[client.DeviceId] = client;
        var who = Str(m, "operator") ?? "";
        OnLog?.Invoke($"👥 {who} ({client.Transport}) joined \"{session.Name}\"");
        SessionChanged?.Invoke(session.Id);
        await Task.CompletedTask;

        return new
        {
            t = "session.joined",
            device_id = client.DeviceId,
            session_id = session.Id,
            name = session.Name,
            rule = SessionRules.ToWire(session.Rule),
            rows = session.Rows,
            code = session.Code,
            expected_count = session.ExpectedCount
        };
    }

    private async Task<object> Scan(JsonElement m, ISessionClient client)
    {
        var sessionId = Str(m, "session_id") ?? "";
        // Scans are accepted only from a device listed under this session, so after a close or
        // delete they are refused with not_joined.
        if (!_members.TryGetValue(sessionId, out var members) || !members.ContainsKey(client.DeviceId))
            return new { t = "session.error", device_id = client.DeviceId, reason = "not_joined" };
        // A missing scan_id is replaced by a random one, and that id is echoed back in the ack.
        var scanId = Str(m, "scan_id") ?? Guid.NewGuid().ToString("N");
        // A missing or non-integer seq becomes 0, an absent or unparseable scanned_at becomes the
        // current UTC time, and the receive time is stamped here.
        var row = new ScanRow(
            scanId, sessionId,
            Str(m, "value") ?? "", Str(m, "kind") ?? "barcode", Str(m, "symbology"),
            ParseTime(Str(m, "scanned_at")), DateTime.UtcNow,
            client.DeviceId, Str(m, "operator") ?? "",
            m.TryGetProperty("seq", out var q) && q.ValueKind == JsonValueKind.Number && q.TryGetInt64(out var s) ? s : 0);

        var result = await db.RecordScanAsync(row);
        if (result.Status == StoreStatus.Stored) OnLog?.Invoke($"📋 stored ({row.Value.Length} chars) from {row.Operator}");
        else if (result.Status == StoreStatus.Duplicate) OnLog?.Invoke($"📋 duplicate from {row.Operator}");
        SessionChanged?.Invoke(sessionId);

        // The task is discarded so a slow member cannot delay the sender's ack. The sender is
        // excluded because its ack already carries the total.
        _ = BroadcastAsync(sessionId, new { t = "session.event", session_id = sessionId, ev = "count", rows = result.Total },
            exceptDevice: client.DeviceId);

        // The status enum name is lower-cased for the wire, so Stored is sent as "stored".
        return new
        {
            t = "session.ack",
            device_id = client.DeviceId,
            scan_id = scanId,
            status = result.Status.ToString().ToLowerInvariant(),
            reason = result.Reason,
            total = result.Total,
            mine = result.Mine
        };
    }

    private object Leave(JsonElement m, ISessionClient client)
    {
        var sessionId = Str(m, "session_id") ?? "";
        // The reply is session.left even if the device was not a member, but SessionChanged fires
        // only when an entry was actually removed.
        if (_members.TryGetValue(sessionId, out var members) && members.TryRemove(client.DeviceId, out _))
            SessionChanged?.Invoke(sessionId);
        return new { t = "session.left", device_id = client.DeviceId, session_id = sessionId };
    }

    // ── sync (pocket → PC) ───────────────────────────────────────────

    private async Task<object> SyncBegin(JsonElement m, ISessionClient client)
    {
        if (!m.TryGetProperty("session", out var s)) return new { t = "sync.error", device_id = client.DeviceId, reason = "bad_request" };
        var localId = Str(s, "local_id") ?? "";
        if (localId.Length == 0) return new { t = "sync.error", device_id = client.DeviceId, reason = "bad_request" };

        // A missing name becomes "Pocket session", and a missing or unknown rule string parses to
        // AllowDuplicates.
        var session = await db.GetOrCreateSyncedSessionAsync(
            Str(s, "name") ?? "Pocket session", SessionRules.Parse(Str(s, "rule")),
            ParseTime(Str(s, "created_at")), client.DeviceId, Str(s, "operator") ?? "", localId);
        // The refusal comes before BeginTransferAsync, so a locked session never gets a transfer
        // id.
        if (session.Locked)
        {
            // Content upload against a locked session is refused.
            return new { t = "sync.error", device_id = client.DeviceId, reason = "locked" };
        }

        var transferId = await db.BeginTransferAsync(session.Id, client.DeviceId);
        // The transfer is tracked only in memory with zero stored rows; if the entry is gone,
        // batches and sync.end for that id get unknown_transfer.
        _transfers[transferId] = (session.Id, client.DeviceId, 0);

        var ids = new List<string>();
        if (s.TryGetProperty("scan_ids", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray()) if (e.GetString() is { } id) ids.Add(id);
        // Only ids the sender listed and the session already holds come back as "have"; with no
        // list, "have" is empty and the database is not queried.
        var have = ids.Count > 0 ? db.ExistingScanIds(session.Id, ids) : new HashSet<string>();

        OnLog?.Invoke($"🔄 sync started: \"{session.Name}\" from {Str(s, "operator")} ({have.Count} rows already here)");
        return new { t = "sync.ready", device_id = client.DeviceId, transfer_id = transferId, session_id = session.Id, have = have.ToArray() };
    }

    private async Task<object> SyncBatch(JsonElement m, ISessionClient client)
    {
        var transferId = Str(m, "transfer_id") ?? "";
        // A transfer id is honoured only for the device that began it.
        if (!_transfers.TryGetValue(transferId, out var tr) || tr.Device != client.DeviceId)
            return new { t = "sync.error", device_id = client.DeviceId, reason = "unknown_transfer" };
        if (!m.TryGetProperty("scans", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new { t = "sync.error", device_id = client.DeviceId, reason = "bad_request" };

        // Bounded application: cap the batch size.
        int stored = 0, dup = 0;
        long lastSeq = -1;
        foreach (var sc in arr.EnumerateArray().Take(MaxBatch))
        {
            // An operator set on the message wins over one on the individual scan. Synced rows get
            // a null receive time, unlike live scans.
            var row = new ScanRow(
                Str(sc, "scan_id") ?? Guid.NewGuid().ToString("N"), tr.Session,
                Str(sc, "value") ?? "", Str(sc, "kind") ?? "barcode", Str(sc, "symbology"),
                ParseTime(Str(sc, "scanned_at")), null,
                client.DeviceId, Str(m, "operator") ?? Str(sc, "operator") ?? "",
                sc.TryGetProperty("seq", out var q2) && q2.ValueKind == JsonValueKind.Number && q2.TryGetInt64(out var s2) ? s2 : 0);
            var result = await db.RecordScanAsync(row, sync: true);
            if (result.Status == StoreStatus.Stored) stored++;
            else if (result.Status == StoreStatus.Duplicate) dup++;
            // For example, seqs 5, 3 and 9 give last_seq 9. Scans without a seq count as 0, and an
            // empty array leaves last_seq at -1.
            lastSeq = Math.Max(lastSeq, row.Seq);
        }
        // The stored count accumulates across batches so sync.end can report the transfer's total.
        _transfers[transferId] = (tr.Session, tr.Device, tr.Stored + stored);
        SessionChanged?.Invoke(tr.Session);
        return new { t = "sync.batch_ack", device_id = client.DeviceId, transfer_id = transferId, stored, dup, last_seq = lastSeq };
    }

    private async Task<object> SyncEnd(JsonElement m, ISessionClient client)
    {
        var transferId = Str(m, "transfer_id") ?? "";
        // The transfer is removed here, so a repeated sync.end or a later batch with this id gets
        // unknown_transfer.
        if (!_transfers.TryRemove(transferId, out var tr) || tr.Device != client.DeviceId)
            return new { t = "sync.error", device_id = client.DeviceId, reason = "unknown_transfer" };

        var session = db.GetSession(tr.Session);
        int? expected = m.TryGetProperty("expected_rows", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : null;
        // This compares against the session's whole row count, not just this transfer. For
        // example, expected_rows 120 with 115 rows gives missing 5 and status "partial"; without
        // expected_rows, missing is 0 and the status is "done".
        int missing = expected is null ? 0 : Math.Max(0, expected.Value - (session?.Rows ?? 0));
        await db.EndTransferAsync(transferId, tr.Stored, missing == 0 ? "done" : "partial");
        OnLog?.Invoke($"🔄 sync finished: \"{session?.Name}\" now {session?.Rows} rows (+{tr.Stored})");
        SessionChanged?.Invoke(tr.Session);
        return new
        {
            t = "sync.done", device_id = client.DeviceId, transfer_id = transferId,
            session_id = tr.Session, rows = session?.Rows ?? 0, stored = tr.Stored, missing
        };
    }

    // ── helpers ──────────────────────────────────────────────────────

    private async Task BroadcastAsync(string sessionId, object msg, string? exceptDevice = null)
    {
        // Sends go out one member at a time. A failing send is swallowed so the remaining members
        // still receive the message.
        if (!_members.TryGetValue(sessionId, out var members)) return;
        foreach (var (dev, c) in members)
        {
            if (dev == exceptDevice) continue;
            try { await c.SendAsync(msg); }
            catch { /* dead transports are reaped by ClientGone */ }
        }
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is absent, or its value is not
    /// a JSON string, such as a number.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Strings without an offset are read as UTC using the invariant culture; null or unparseable
    /// input falls back to the current UTC time.
    /// </summary>
    private static DateTime ParseTime(string? iso)
        => iso is not null && DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t : DateTime.UtcNow;
}
