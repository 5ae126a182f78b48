/*
 * Keeps a desktop connected to a WebSocket relay and exchanges AES-GCM frames with paired phones
 * through it. Start launches a reconnect loop that connects with room and join values derived from
 * a locally stored secret, then hands the socket to a receive loop. Binary frames are decrypted
 * and routed by their "t" field (hello handshake, clipboard, scan, or session/sync requests to
 * Router), and text frames are relay control messages. Every reply goes through one locked send
 * path on the current socket, and `_ws`, `PhonesOnline` and the crypto counter are shared between
 * the loops and callers.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CynoTro.Sessions;

namespace CynoTro.Net;

/// <summary>E2E-encrypted internet link from the desktop to the paired phone via the relay.</summary>
public sealed class RelayClient
{
    static readonly string SecretPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norsabex", "relay.secret");
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Field initializers run before the constructor body, so the secret is already loaded when the
    /// constructor builds `_crypto` from it.
    /// </summary>
    readonly byte[] _secret = LoadOrCreateSecret();
    readonly RelayCrypto _crypto;
    public string Url { get; } = Environment.GetEnvironmentVariable("NORSABEX_RELAY_URL") ?? RelayCrypto.RelayUrl;
    /// <summary>Whether a phone's hello asking to auto-connect may be honoured; when false it is refused.</summary>
    public Func<bool> AllowAutoConnect { get; set; } = () => true;

    CancellationTokenSource? _cts;
    ClientWebSocket? _ws;
    readonly SemaphoreSlim _sendLock = new(1, 1);

    public event Action<ScanMessage>? OnScan;
    public event Action<string>? OnLog;
    public event Action<string>? OnClip;                                 // phone forwarded a copy
    /// <summary>A phone (per its encrypted hello) identified itself: (device_id, device_name, norsabex_version).</summary>
    public event Action<string, string, string>? OnPhoneSeen;
    public event Action<string, string>? OnCompatIssue;                  // (relation, phone_version)
    public event Action<bool, int>? OnStateChanged;                      // (connected, phonesOnline)
    public bool IsConnected => _ws?.State == WebSocketState.Open;
    public int PhonesOnline { get; private set; }

    public Func<JsonElement, ISessionClient, Task<object?>>? Router { get; set; }
    /// <summary>
    /// Encodes the raw shared secret as base64url; anyone holding it derives the same room id, join
    /// token and frame key.
    /// </summary>
    public string SecretForQr => RelayCrypto.B64Url(_secret);

    /// <summary>
    /// Sends without a cancellation token; if no socket is open, SendAsync returns and the message
    /// is dropped without error.
    /// </summary>
    public Task BroadcastAsync(object message) => SendAsync(_crypto.Encrypt(
        JsonSerializer.Serialize(message)), CancellationToken.None);

    public RelayClient() => _crypto = new RelayCrypto(_secret);

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // Runs in the background; exceptions inside the loop are caught there, and the loop ends
        // only on cancellation.
        _ = RunAsync(_cts.Token);
    }

    public void Stop()
    {
        // Cancelling stops the loop and the backoff delay, and aborting the socket unblocks a
        // pending ReceiveAsync that may not observe the token immediately.
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Abort(); } catch { }
    }

    async Task RunAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                // The relay URL carries only HKDF-derived values, never the secret or the AES key.
                var uri = new Uri($"{Url}?room={_crypto.RoomId}&role=pc&join={_crypto.JoinToken}");
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // A connect timeout cancels only this linked token, so it reaches the general
                    // catch and is retried, while the filtered catch breaks only when Stop
                    // cancelled `ct`.
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await ws.ConnectAsync(uri, timeout.Token);
                }
                // Publishing the socket only after the connect succeeds means SendAsync drops
                // messages until the link is open.
                _ws = ws;
                backoff = TimeSpan.FromSeconds(1);
                OnLog?.Invoke("🌐 Internet: connected to relay");
                OnStateChanged?.Invoke(true, PhonesOnline);
                await ReceiveLoop(ws, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                OnLog?.Invoke($"🌐 Internet: {Short(e.Message)} — retrying in {backoff.TotalSeconds:0}s");
            }
            finally
            {
                // Runs after every attempt, so observers see disconnected with zero phones before
                // the next retry.
                _ws = null;
                PhonesOnline = 0;
                OnStateChanged?.Invoke(false, 0);
            }

            try { await Task.Delay(backoff, ct); } catch { break; }
            // Backoff doubles per failure and is capped: 1, 2, 4, 8, 16, then 32 becomes 30
            // seconds; a successful connect resets it to 1.
            backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 30));
        }
    }

    async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        // Sized to the relay's frame cap so one buffer can hold any permitted message.
        var buffer = new byte[RelayCrypto.MaxFrameBytes];
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Reassemble a full message.
            int len = 0;
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, len, buffer.Length - len), ct);
                len += r.Count;
                // If the buffer fills before the message ends, len resets to 0 and the loop exits;
                // the resulting empty frame is under 29 bytes, so Decrypt returns null and it is
                // logged as dropped.
                if (len >= buffer.Length && !r.EndOfMessage) { len = 0; break; }
            } while (!r.EndOfMessage);

            if (r.MessageType == WebSocketMessageType.Close) return;

            // Text frames come from the relay itself and are unencrypted, while binary frames
            // carry phone payloads.
            if (r.MessageType == WebSocketMessageType.Text)
            {
                HandleControl(Encoding.UTF8.GetString(buffer, 0, len));
                continue;
            }

            // Null covers frames shorter than 29 bytes (1 version, 12 nonce, 16 tag), a version
            // other than 1, or a failed GCM tag check.
            var plain = _crypto.Decrypt(buffer.AsSpan(0, len));
            if (plain == null) { OnLog?.Invoke("🌐 dropped a frame that failed authentication"); continue; }

            ScanMessage? msg;
            try { msg = JsonSerializer.Deserialize<ScanMessage>(plain, JsonOpts); }
            catch { continue; }
            if (msg == null) continue;

            // Pairing handshake over the relay: "I am a Norsabex phone". Gate + acknowledge on the
            // encrypted channel so the transport itself isn't an oracle for side-effects.
            if (msg.t == "hello")
            {
                // Defaults used when the hello omits fields: versions 0 and version text "?".
                int pmin = 0, pcur = 0; string pver = "?"; bool pauto = false;
                string? pid = null;
                try { using var hd = JsonDocument.Parse(plain);
                      if (hd.RootElement.TryGetProperty("auto", out var pa) && pa.ValueKind == JsonValueKind.True) pauto = true;
                      if (hd.RootElement.TryGetProperty("ver", out var pcv) && pcv.ValueKind == JsonValueKind.Number) pcur = pcv.GetInt32();
                      if (hd.RootElement.TryGetProperty("min_ver", out var pmv) && pmv.ValueKind == JsonValueKind.Number) pmin = pmv.GetInt32();
                      if (hd.RootElement.TryGetProperty("app_ver", out var pav) && pav.ValueKind == JsonValueKind.String) pver = pav.GetString() ?? "?"; }
                catch { }
                // Auto-connect is only honoured while the app allows it; otherwise the hello is refused.
                if (pauto && !(AllowAutoConnect?.Invoke() ?? true))
                {
                    OnLog?.Invoke("🌐 ✗ Auto-connect refused: \"Allow remembered phones to auto-connect\" is off (Devices tab)");
                    await SendAsync(_crypto.Encrypt(Compat.WelcomeAutoOff()), ct);
                    continue;
                }
                // Null means compatible; otherwise the returned relation, such as "agent_too_old",
                // picks the log text and is reported to listeners.
                var prel = Compat.Check(pcur, pmin);
                if (prel != null)
                {
                    OnLog?.Invoke(prel == "agent_too_old"
                        ? $"🌐 ✗ A phone running Norsabex {pver} needs a newer CynoTro than this ({Compat.AgentVersion})"
                        : $"🌐 ✗ Phone running Norsabex {pver} is too old for this CynoTro");
                    OnCompatIssue?.Invoke(prel, pver);
                    await SendAsync(_crypto.Encrypt(Compat.WelcomeIncompatible(prel)), ct);
                }
                else
                {
                    OnLog?.Invoke($"🌐 Paired over internet: {msg.device ?? "phone"} (Norsabex {pver})");
                    // Report the phone's identity from the encrypted hello payload.
                    try { using var id = JsonDocument.Parse(plain);
                          // OnPhoneSeen fires only when device_id is a non-empty JSON string.
                          if (id.RootElement.TryGetProperty("device_id", out var pdid) && pdid.ValueKind == JsonValueKind.String) { pid = pdid.GetString(); if (pid != null && pid.Length > 0) OnPhoneSeen?.Invoke(pid, msg.device!, pver); } }
                    catch { }
                    await SendAsync(_crypto.Encrypt(Compat.WelcomeOk()), ct);
                }
                continue;
            }

            if (msg.t == "clip")
            {
                // A phone copied something and asked us to set the desktop clipboard.
                if (!string.IsNullOrEmpty(msg.text) && msg.text.Length <= 10000) OnClip?.Invoke(msg.text);
                continue;
            }

            if (msg.t == "scan" && !string.IsNullOrEmpty(msg.text))
            {
                OnLog?.Invoke($"🌐 scan received ({msg.text.Length} chars)");
                OnScan?.Invoke(msg);
                // The id is an int, so interpolation yields valid JSON, for example
                // {"t":"ack","id":123}.
                await SendAsync(_crypto.Encrypt($"{{\"t\":\"ack\",\"id\":{msg.id}}}"), ct);
                continue;
            }

            // Only "session." and "sync." types reach the Router, and only once one is set;
            // anything else is ignored.
            if (Router == null || msg.t == null || !(msg.t.StartsWith("session.") || msg.t.StartsWith("sync."))) continue;

            try
            {
                using var doc = JsonDocument.Parse(plain);
                var root = doc.RootElement;
                var deviceId = root.TryGetProperty("device_id", out var did) && did.ValueKind == JsonValueKind.String ? did.GetString() : null;
                if (string.IsNullOrEmpty(deviceId)) continue;
                // Clone is needed because the JsonDocument is disposed when this block ends while
                // the Router may keep the element.
                var reply = await Router(root.Clone(), new RelayPhone(this, deviceId));
                if (reply != null) await SendAsync(_crypto.Encrypt(JsonSerializer.Serialize(reply)), ct);
            }
            catch (Exception e)
            {
                // A Router failure is logged and the loop continues with the next frame.
                OnLog?.Invoke("🌐 session message error: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Only "peer" messages are acted on: a numeric "phones" updates the count, any other value
    /// sets it to 0, and malformed JSON is ignored.
    /// </summary>
    void HandleControl(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("t", out var t) || t.GetString() != "peer") return;
            if (doc.RootElement.TryGetProperty("phones", out var p))
            {
                PhonesOnline = p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
                OnStateChanged?.Invoke(true, PhonesOnline);
            }
        }
        catch { }
    }

    async Task SendAsync(byte[] frame, CancellationToken ct)
    {
        // Snapshots the socket once so a concurrent reconnect can't swap it between the check and
        // the send.
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open) return;
        // ClientWebSocket permits one outstanding send at a time, so the semaphore serialises
        // replies from the receive loop, broadcasts and RelayPhone.
        await _sendLock.WaitAsync(ct);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            await ws.SendAsync(frame, WebSocketMessageType.Binary, true, cts.Token);
        }
        catch { /* the receive loop notices the dead socket and reconnects */ }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Reuses the stored secret only if it decodes to exactly 32 bytes; otherwise a new one is
    /// generated, which changes the room, token and key.
    /// </summary>
    static byte[] LoadOrCreateSecret()
    {
        try
        {
            if (File.Exists(SecretPath))
            {
                var b = RelayCrypto.FromB64Url(File.ReadAllText(SecretPath));
                if (b != null && b.Length == 32) return b;
            }
        }
        catch { }
        var s = RelayCrypto.NewSecret();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SecretPath)!);
            // Write failures are swallowed, so the new secret then lasts only for this process.
            File.WriteAllText(SecretPath, RelayCrypto.B64Url(s));
            ScanServer.RestrictToCurrentUser(SecretPath);
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Keeps log lines short: messages over 90 characters become their first 90 plus an ellipsis.
    /// </summary>
    static string Short(string s) => s.Length <= 90 ? s : s[..90] + "…";

    /// <summary>
    /// Adapts the relay link to ISessionClient so Router replies can be sent back without knowing
    /// the transport.
    /// </summary>
    sealed class RelayPhone : ISessionClient
    {
        readonly RelayClient _owner;
        public string DeviceId { get; }
        public string Transport => "internet";

        public RelayPhone(RelayClient owner, string deviceId)
        {
            _owner = owner;
            DeviceId = deviceId;
        }

        /// <summary>
        /// DeviceId is not used for addressing; the message goes encrypted over the shared room
        /// socket to whichever phones are connected.
        /// </summary>
        public Task SendAsync(object message) => _owner.SendAsync(_owner._crypto.Encrypt(
            JsonSerializer.Serialize(message)), CancellationToken.None);
    }
}
