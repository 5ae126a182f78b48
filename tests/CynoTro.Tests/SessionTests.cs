using System.IO;
using System.Text.Json;
using CynoTro.Net;
using CynoTro.Sessions;
using Xunit;
using static CynoTro.Tests.TestEnv;

namespace CynoTro.Tests;

public sealed class SessionTests : IDisposable
{
    private readonly SessionDb _db = new(Path.Combine(DataHome, Guid.NewGuid().ToString("N") + ".db"));
    private readonly SessionHub _hub;
    private readonly ScanServer _server = new(FreePort());

    public SessionTests()
    {
        _hub = new SessionHub(_db);
        // Joined as the main window joins them.
        _server.Router = _hub.HandleAsync;
        _server.ClientGone = _hub.ClientGone;
        _server.Start();
    }

    public void Dispose() => _server.Stop();

    private sealed class Client(string deviceId) : ISessionClient
    {
        public string DeviceId => deviceId;
        public string Transport => "wifi";
        public Task SendAsync(object message) => Task.CompletedTask;
    }

    private async Task<JsonElement> Ask(object message, string device = "a")
        => Json((await _hub.HandleAsync(Json(message), new Client(device)))!);

    [Fact]
    public async Task LivePhonePairsJoinsAndScansUnderTheUniqueRule()
    {
        var session = await _hub.CreateLiveAsync("Dock 4", DuplicateRule.UniqueInSession, 10, null);
        Assert.True(SessionRules.IsCode(session.Code));
        var (phone, welcome) = await Phone.PairAsync(_server);
        using var _ = phone;
        Assert.True(welcome.GetProperty("ok").GetBoolean());

        var joined = await phone.AskAsync(new { t = "session.join", code = session.Code, @operator = "ann" });
        Assert.Equal("session.joined", joined.Str("t"));
        Assert.Equal(session.Id, joined.Str("session_id"));
        Assert.Equal("unique", joined.Str("rule"));

        var acks = new List<JsonElement>();
        foreach (var (id, value) in new[] { ("s1", "A-1"), ("s2", "B-2"), ("s3", "A-1") })
            acks.Add(await phone.AskAsync(new { t = "session.scan", session_id = session.Id, scan_id = id, value }));
        Assert.Equal(["stored", "stored", "duplicate"], acks.Select(a => a.Str("status")));
        Assert.Equal([1, 2, 2], acks.Select(a => a.GetProperty("total").GetInt32()));
        Assert.Equal([1, 2, 2], acks.Select(a => a.GetProperty("mine").GetInt32()));
        Assert.Equal(2, _db.GetSession(session.Id)!.Rows);
        Assert.Equal(1, _hub.MembersOf(session.Id));
    }

    [Fact]
    public async Task AReconnectedPhoneStaysJoinedWhenItsOldConnectionGoes()
    {
        var session = await _hub.CreateLiveAsync("s", DuplicateRule.AllowDuplicates, null, null);
        var gone = new TaskCompletionSource();
        _server.ClientGone = c => { _hub.ClientGone(c); gone.TrySetResult(); };
        _server.OnPhonePaired += (id, name, app) => DeviceRegistry.Seen(id, name ?? "", "wifi", app);
        _server.OnPhoneGone += DeviceRegistry.Gone;
        var (old, _) = await Phone.PairAsync(_server);
        await old.AskAsync(new { t = "session.join", code = session.Code });
        var (phone, _) = await Phone.PairAsync(_server);
        using var _p = phone;
        await phone.AskAsync(new { t = "session.join", code = session.Code });

        old.Dispose();
        await gone.Task;
        Assert.Equal(1, _hub.MembersOf(session.Id));
        Assert.Equal("stored", (await phone.AskAsync(new { t = "session.scan", session_id = session.Id, value = "A" })).Str("status"));
        Assert.True(DeviceRegistry.All().Single(d => d.Device.Id == "p1").Online);
    }

    [Fact]
    public async Task PocketSessionSyncIsIdempotentByScanId()
    {
        var (phone, _) = await Phone.PairAsync(_server, "pocket-1");
        using var _p = phone;
        var pocket = new { local_id = "L1", name = "Shelf", rule = "unique", @operator = "bo", scan_ids = new[] { "x1", "x2", "x3" } };
        var ready = await phone.AskAsync(new { t = "sync.begin", session = pocket });
        Assert.Equal("sync.ready", ready.Str("t"));
        Assert.Empty(ready.GetProperty("have").EnumerateArray());
        var transfer = ready.Str("transfer_id");

        var scans = new[] { new { scan_id = "x1", value = "A" }, new { scan_id = "x2", value = "B" }, new { scan_id = "x3", value = "A" } };
        var first = await phone.AskAsync(new { t = "sync.batch", transfer_id = transfer, scans });
        Assert.Equal((2, 1), (first.GetProperty("stored").GetInt32(), first.GetProperty("dup").GetInt32()));
        var again = await phone.AskAsync(new { t = "sync.batch", transfer_id = transfer, scans });
        Assert.Equal((0, 3), (again.GetProperty("stored").GetInt32(), again.GetProperty("dup").GetInt32()));

        var done = await phone.AskAsync(new { t = "sync.end", transfer_id = transfer, expected_rows = 3 });
        Assert.Equal("sync.done", done.Str("t"));
        Assert.Equal((2, 2, 1), (done.GetProperty("rows").GetInt32(), done.GetProperty("stored").GetInt32(), done.GetProperty("missing").GetInt32()));

        // The same pocket session again lands in the same PC session, which says what it holds.
        var resumed = await phone.AskAsync(new { t = "sync.begin", session = pocket });
        Assert.Equal(ready.Str("session_id"), resumed.Str("session_id"));
        Assert.Equal(["x1", "x2"], resumed.GetProperty("have").EnumerateArray().Select(e => e.GetString()).Order());
        var synced = _db.GetSession(ready.Str("session_id"))!;
        Assert.Equal(("synced", "", 2), (synced.Mode, synced.Code, synced.Rows));
    }

    [Fact]
    public async Task DuplicateRulesCompareTheCanonicalValue()
    {
        var perDevice = await _hub.CreateLiveAsync("d", DuplicateRule.UniqueByDevice, null, null);
        var allow = await _hub.CreateLiveAsync("a", DuplicateRule.AllowDuplicates, null, null);
        async Task<string> Scan(SessionRecord s, string device, string value)
        {
            await Ask(new { t = "session.join", code = s.Code }, device);
            return (await Ask(new { t = "session.scan", session_id = s.Id, value }, device)).Str("status");
        }
        Assert.Equal("stored", await Scan(perDevice, "a", "X"));
        Assert.Equal("stored", await Scan(perDevice, "b", "X"));
        Assert.Equal("duplicate", await Scan(perDevice, "a", " X "));
        Assert.Equal("stored", await Scan(allow, "a", "X"));
        Assert.Equal("stored", await Scan(allow, "a", "X"));
    }

    [Fact]
    public async Task JoinRefusesUnknownClosedAndFullSessions()
    {
        var s = await _hub.CreateLiveAsync("s", DuplicateRule.UniqueInSession, null, null);
        var other = s.Code == "999999" ? "999998" : "999999";
        Assert.Equal("not_found", (await Ask(new { t = "session.join", code = other })).Str("reason"));
        Assert.Equal("not_found", (await Ask(new { t = "session.join", code = "12a456" })).Str("reason"));

        _hub.MaxDevicesPerSession = 1;
        Assert.Equal("session.joined", (await Ask(new { t = "session.join", code = s.Code }, "a")).Str("t"));
        Assert.Equal("session.joined", (await Ask(new { t = "session.join", code = s.Code }, "a")).Str("t"));
        Assert.Equal("full", (await Ask(new { t = "session.join", code = s.Code }, "b")).Str("reason"));

        await _hub.CloseAsync(s.Id);
        Assert.Equal("closed", (await Ask(new { t = "session.join", code = s.Code }, "a")).Str("reason"));
        Assert.True(_db.CodeInUse(s.Code));
    }

    [Fact]
    public async Task ScansNeedAJoinedOpenUnlockedSession()
    {
        var s = await _hub.CreateLiveAsync("s", DuplicateRule.UniqueInSession, null, null);
        Assert.Equal("not_joined", (await Ask(new { t = "session.scan", session_id = s.Id, value = "A" })).Str("reason"));

        await Ask(new { t = "session.join", code = s.Code });
        await _hub.SetLockedAsync(s.Id, true);
        var locked = await Ask(new { t = "session.scan", session_id = s.Id, value = "A" });
        Assert.Equal(("rejected", "locked"), (locked.Str("status"), locked.Str("reason")));
        await _hub.SetLockedAsync(s.Id, false);

        // A closed session takes no live scans, but a pocket upload may still fill it.
        await _hub.CloseAsync(s.Id);
        var row = new ScanRow("r1", s.Id, "A", "barcode", null, DateTime.UtcNow, null, "a", "ann", 1);
        Assert.Equal(new StoreResult(StoreStatus.Rejected, 0, 0, "closed"), await _db.RecordScanAsync(row));
        Assert.Equal(StoreStatus.Stored, (await _db.RecordScanAsync(row, sync: true)).Status);
        Assert.Equal("not_found", (await _db.RecordScanAsync(row with { SessionId = "nope" })).Reason);
    }

    [Fact]
    public async Task SyncRefusesLockedSessionsAndUnknownTransfers()
    {
        var begin = new { t = "sync.begin", session = new { local_id = "L9", name = "p" } };
        var ready = await Ask(begin);
        await _hub.SetLockedAsync(ready.Str("session_id"), true);
        Assert.Equal("locked", (await Ask(begin)).Str("reason"));

        var batch = new { t = "sync.batch", transfer_id = ready.Str("transfer_id"), scans = Array.Empty<object>() };
        Assert.Equal("unknown_transfer", (await Ask(batch, "someone-else")).Str("reason"));
        Assert.Equal("unknown_transfer", (await Ask(new { t = "sync.end", transfer_id = "nope" })).Str("reason"));
        Assert.Equal("bad_request", (await Ask(new { t = "sync.begin", session = new { name = "no id" } })).Str("reason"));
    }

    [Fact]
    public async Task DeleteRemovesTheSessionWithItsRows()
    {
        var s = await _hub.CreateLiveAsync("s", DuplicateRule.AllowDuplicates, null, null);
        foreach (var id in new[] { "c1", "c2" })
            await _db.RecordScanAsync(new ScanRow(id, s.Id, "A", "barcode", null, DateTime.UtcNow, null, "a", "", 0));
        Assert.Equal(2, _db.GetSession(s.Id)!.Rows);

        await _hub.DeleteAsync(s.Id);
        Assert.Null(_db.GetSession(s.Id));
        Assert.Null(_db.FindLiveByCode(s.Code));
        Assert.Empty(_db.ExistingScanIds(s.Id, ["c1", "c2"]));
    }
}
