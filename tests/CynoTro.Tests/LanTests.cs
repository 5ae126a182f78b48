using System.Text.Json;
using CynoTro.Net;
using Xunit;
using static CynoTro.Tests.TestEnv;

namespace CynoTro.Tests;

public sealed class LanTests : IDisposable
{
    private readonly ScanServer _server = new(FreePort());
    private readonly List<string> _events = [];

    public LanTests()
    {
        _server.OnPhonePaired += (id, name, app) => Add($"paired {id} {name} {app}");
        _server.OnScan += m => Add("scan " + m.text);
        _server.OnClip += text => Add("clip " + text);
        _server.OnPhoneGone += id => Add("gone " + id);
        _server.OnCompatIssue += (relation, app) => Add($"compat {relation} {app}");
        _server.Start();
    }

    public void Dispose() => _server.Stop();

    private void Add(string e)
    {
        lock (_events) _events.Add(e);
    }

    private async Task<JsonElement?> FirstReply(object firstLine)
    {
        using var phone = await Phone.ConnectAsync(_server.Port);
        await phone.SendAsync(firstLine);
        return await phone.ReadAsync();
    }

    [Fact]
    public async Task PhonePairsAndItsScanIsAcknowledged()
    {
        var (phone, welcome) = await Phone.PairAsync(_server);
        using var _ = phone;
        Assert.True(welcome.GetProperty("ok").GetBoolean());
        Assert.Equal(Compat.AgentProtocol, welcome.GetProperty("ver").GetInt32());

        var ack = await phone.AskAsync(new { t = "scan", text = "4006381333931", keys = new[] { "enter" }, id = 7 });
        Assert.Equal(("ack", 7), (ack.Str("t"), ack.GetProperty("id").GetInt32()));
        Assert.Equal(["paired p1 Pixel 1.2", "scan 4006381333931"], _events);
    }

    [Fact]
    public async Task PhoneClipboardReachesThePcUnlessTooLong()
    {
        var (phone, _) = await Phone.PairAsync(_server);
        using var _p = phone;
        await phone.SendAsync(new { t = "clip", text = new string('x', 10_001) });
        await phone.SendAsync(new { t = "clip", text = "shelf 12" });
        await phone.AskAsync(new { t = "scan", text = "s", id = 1 }); // its ack: both clips were read
        Assert.Equal(["clip shelf 12"], _events.Where(e => e.StartsWith("clip")));
    }

    [Fact]
    public async Task BroadcastReachesLivePhonesUntilTheyLeave()
    {
        var (phone, _) = await Phone.PairAsync(_server);
        await Until(() => _server.LiveCount == 1);
        await _server.BroadcastAsync(new { t = "clip", text = "from the pc" });
        Assert.Equal("from the pc", (await phone.ReadAsync())!.Value.Str("text"));

        phone.Dispose();
        await Until(() => _server.LiveCount == 0);
        await Until(() => _events.Contains("gone p1"));
    }

    [Fact]
    public async Task HandshakeRefusals()
    {
        var old = await FirstReply(new { t = "hello", ver = 2, min_ver = 2, app_ver = "0.9" });
        Assert.Equal(("phone_too_old", false), (old!.Value.Str("reason"), old.Value.GetProperty("ok").GetBoolean()));
        Assert.Equal(["compat phone_too_old 0.9"], _events);
        Assert.Equal("agent_too_old", (await FirstReply(new { t = "hello", ver = 5, min_ver = 5 }))!.Value.Str("reason"));

        _server.AllowAutoConnect = () => false;
        Assert.Equal("auto_off", (await FirstReply(new { t = "hello", ver = 4, min_ver = 4, auto = true }))!.Value.Str("reason"));
        Assert.Null(await FirstReply(new { t = "scan", text = "no hello", id = 1 }));

        for (var i = 0; i < 5; i++)
        {
            var (phone, welcome) = await Phone.PairAsync(_server, token: "not-the-pairing-code");
            phone.Dispose();
            Assert.Equal("""{"t":"welcome","ok":false}""", welcome.GetRawText());
        }
        // Five wrong codes: this address is cut off before any challenge.
        Assert.Null(await FirstReply(new { t = "hello", ver = 4, min_ver = 4 }));
        Assert.DoesNotContain(_events, e => e.StartsWith("paired"));
    }
}
