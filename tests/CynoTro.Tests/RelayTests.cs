using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using CynoTro.Net;
using CynoTro.Sessions;
using Microsoft.AspNetCore.Builder;
using Xunit;
using static CynoTro.Tests.TestEnv;

namespace CynoTro.Tests;

public sealed class RelayTests : IAsyncLifetime
{
    private readonly int _port = FreePort();
    private WebApplication _relay = null!;
    private RelayClient _client = null!;
    private readonly SessionHub _hub = new(new SessionDb(Path.Combine(DataHome, Guid.NewGuid().ToString("N") + ".db")));
    private readonly List<string> _seen = [], _scans = [], _compat = [];

    public async Task InitializeAsync()
    {
        _relay = RelayStandIn.Relay.Build(["--urls", $"http://127.0.0.1:{_port}"]);
        await _relay.StartAsync();
        Environment.SetEnvironmentVariable("NORSABEX_RELAY_URL", $"ws://127.0.0.1:{_port}/relay/ws");
        _client = new RelayClient { Router = _hub.HandleAsync };
        _client.OnPhoneSeen += (id, name, app) => _seen.Add($"{id}/{name}/{app}");
        _client.OnScan += m => _scans.Add(m.text!);
        _client.OnCompatIssue += (relation, _) => _compat.Add(relation);
        _client.Start();
        await Until(() => _client.IsConnected);
    }

    public async Task DisposeAsync()
    {
        _client.Stop();
        await _relay.StopAsync();
    }

    /// <summary>A phone on the internet: it scanned the QR, so it holds the relay secret.</summary>
    private sealed class RelayPhone(ClientWebSocket socket, RelayCrypto crypto) : IDisposable
    {
        public static async Task<RelayPhone> ConnectAsync(int port, string secret)
        {
            var crypto = new RelayCrypto(RelayCrypto.FromB64Url(secret)!);
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(
                $"ws://127.0.0.1:{port}/relay/ws?room={crypto.RoomId}&role=phone&join={crypto.JoinToken}"), default);
            return new RelayPhone(socket, crypto);
        }

        public Task SendAsync(object message, RelayCrypto? under = null)
            => socket.SendAsync((under ?? crypto).Encrypt(JsonSerializer.Serialize(message)), WebSocketMessageType.Binary, true, default);

        public async Task<JsonElement> AskAsync(object message)
        {
            await SendAsync(message);
            var buffer = new byte[RelayCrypto.MaxFrameBytes];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var r = await socket.ReceiveAsync(buffer, timeout.Token);
            return JsonDocument.Parse(crypto.Decrypt(buffer.AsSpan(0, r.Count))!).RootElement.Clone();
        }

        public void Dispose() => socket.Dispose();
    }

    private static object Hello(int ver = 4, bool auto = false)
        => new { t = "hello", ver, min_ver = 4, device_id = "ph-9", device = "Moto", app_ver = "1.3", auto };

    [Fact]
    public async Task PhoneOverTheRelayPairsScansAndJoinsASession()
    {
        var session = await _hub.CreateLiveAsync("Yard", DuplicateRule.UniqueInSession, null, null);
        using var phone = await RelayPhone.ConnectAsync(_port, _client.SecretForQr);
        await Until(() => _client.PhonesOnline == 1);

        var welcome = await phone.AskAsync(Hello());
        Assert.Equal(("welcome", true), (welcome.Str("t"), welcome.GetProperty("ok").GetBoolean()));
        Assert.Equal(["ph-9/Moto/1.3"], _seen);

        Assert.Equal(5, (await phone.AskAsync(new { t = "scan", text = "ABC-1", id = 5 })).GetProperty("id").GetInt32());
        Assert.Equal(["ABC-1"], _scans);

        var joined = await phone.AskAsync(new { t = "session.join", device_id = "ph-9", code = session.Code });
        Assert.Equal(("session.joined", session.Id), (joined.Str("t"), joined.Str("session_id")));
    }

    [Fact]
    public async Task RelayDropsForeignFramesAndRefusesOldOrUnwantedPhones()
    {
        using var phone = await RelayPhone.ConnectAsync(_port, _client.SecretForQr);
        await Until(() => _client.PhonesOnline == 1);

        // Under another secret the hello fails authentication: nothing answers it.
        await phone.SendAsync(Hello(), new RelayCrypto(RelayCrypto.NewSecret()));
        var old = await phone.AskAsync(Hello(ver: 2));
        Assert.Equal(("welcome", "phone_too_old"), (old.Str("t"), old.Str("reason")));
        Assert.Equal(["phone_too_old"], _compat);
        Assert.Empty(_seen);

        _client.AllowAutoConnect = () => false;
        Assert.Equal("auto_off", (await phone.AskAsync(Hello(auto: true))).Str("reason"));
        Assert.Equal("welcome", (await phone.AskAsync(Hello())).Str("t"));
    }
}
