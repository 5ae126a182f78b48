using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CynoTro.Net;

/// <summary>LAN TCP listener that pairs phones and receives their scans.</summary>
public sealed class ScanServer
{
    /// <summary>
    /// Lowercase hex loaded or created once per instance; it is the HMAC key behind Proof and is
    /// embedded in the pairing payload.
    /// </summary>
    public string Token { get; }

    private readonly int _port;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    // Remembered phones stay "paired": the token persists so reconnects work.
    // Brute-force resistance comes from the lockout below plus the LAN-only
    // accept gate — not from minting a receiver a fresh token every start.
    private readonly ConcurrentDictionary<string, (int Count, DateTime Until)> _failures = new();

    // All of these apply BEFORE a phone is authenticated, so a LAN-segment
    // attacker can no longer park 200 idle connections and deny-of-service the
    // real phone, nor wedge it forever and exhaust the pool with bounded reads.
    private static readonly TimeSpan HandshakeLockout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    public ScanServer(int port = 45654)
    {
        _port = port;
        Token = LoadOrCreateToken();
    }

    public int Port => _port;
    private static string TokenPath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norsabex");
            // Reading this property creates the folder as a side effect, so the write below has a
            // directory.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "pairing.token");
        }
    }

    private static string LoadOrCreateToken()
    {
        var path = TokenPath;
        try
        {
            if (File.Exists(path))
            {
                var t = File.ReadAllText(path).Trim();
                // A fresh token is 16 random bytes as hex, exactly 32 chars; anything shorter is
                // replaced, which forces phones to re-pair.
                if (t.Length >= 32) { return t; } // reuse only 32-hex; else replace weak token
            }
        }
        catch { }
        var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try
        {
            // If the write fails, the fresh token still serves this run, but a new one is minted
            // next start and remembered phones must re-scan.
            File.WriteAllText(path, fresh);
            RestrictToCurrentUser(path);
        }
        catch { }
        return fresh;
    }

    /// <summary>Strip inherited ACLs so only the current user can read the token.</summary>
    internal static void RestrictToCurrentUser(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            var ac = fi.GetAccessControl();
            // Turning inheritance off without preserving it drops the inherited rules, and the
            // loop removes the explicit ones, so only the rule added below remains.
            ac.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in ac.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
                ac.RemoveAccessRule(rule);
            var me = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (me is not null)
                ac.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(me,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            fi.SetAccessControl(ac);
        }
        catch { /* best effort — never block pairing */ }
    }

    /// <summary>
    /// The token and the optional relay secret are inserted raw into the query string.
    /// </summary>
    public string PairingPayload(string? relaySecret = null)
        => $"norsabex://{LocalIPv4()}:{_port}?t={Token}&v=4" + (relaySecret == null ? "" : "&s=" + relaySecret);

    public event Action<ScanMessage>? OnScan;
    public event Action<string>? OnLog;
    public event Action<string>? OnClip;
    public event Action<string, string?, string>? OnPhonePaired;
    public event Action<string>? OnPhoneGone;

    /// <summary>One-way compat notice for the UI banner: "agent_too_old" (a phone
    /// runs a newer Norsabex than this receiver) or "phone_too_old" (this receiver
    /// is newer than a phone's Norsabex). Fires once per incompatible handshake.</summary>
    public event Action<string, string>? OnCompatIssue;
    public int LiveCount => _live.Count;

    /// <summary>
    /// One instance per authenticated connection. The semaphore keeps concurrent SendAsync calls
    /// (broadcasts, router replies) from interleaving bytes of two lines, and write errors are
    /// swallowed.
    /// </summary>
    private sealed class WifiClient(NetworkStream stream, string deviceId) : Sessions.ISessionClient
    {
        public string DeviceId { get; } = deviceId; public string Transport => "wifi";
        private readonly SemaphoreSlim _lock = new(1, 1);
        public async Task SendAsync(object message)
        {
            var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
            await _lock.WaitAsync();
            try { await stream.WriteAsync(line); await stream.FlushAsync(); }
            catch { } finally { _lock.Release(); }
        }
    }
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. Keys compare by reference, so two
    /// connections with the same DeviceId are tracked separately.
    /// </summary>
    private readonly ConcurrentDictionary<WifiClient, byte> _live = new();

    public Func<bool> AllowAutoConnect { get; set; } = () => true;
    public Func<JsonElement, Sessions.ISessionClient, Task<object?>>? Router { get; set; }
    public Action<Sessions.ISessionClient>? ClientGone { get; set; }
    public async Task BroadcastAsync(object message)
    {
        // Clients are sent to one after another; one that fails does not stop delivery to the
        // rest.
        foreach (var c in _live.Keys) { try { await c.SendAsync(message); } catch { } }
    }

    // VPNs, WSL, Hyper-V, Docker, and loopback interfaces also advertise a
    // private IPv4 that the phone (being on Wi-Fi) can never reach. Prefer the
    // real LAN adapter, and show every candidate so the user can verify.
    private static readonly string[] VirtualHints =
        { "wsl", "hyper-v", "vethernet", "virtual", "vmware", "virtualbox", "docker",
          "loopback", "tap-", "tailscale", "zerotier", "npcap", "bluetooth" };

    private static bool IsRealLan(System.Net.NetworkInformation.NetworkInterface ni)
    {
        if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) { return false; }
        var kind = ni.NetworkInterfaceType;
        if (kind != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
            kind != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) { return false; }
        var name = (ni.Name + " " + ni.Description).ToLowerInvariant();
        // Substring match on the lowercased name plus description, so "vEthernet (WSL)" is
        // excluded.
        if (VirtualHints.Any(name.Contains)) { return false; }
        // A virtual vswitch (WSL, Hyper-V, Docker) has no default gateway; a
        // real adapter does. This is the structural check, and it holds up when
        // the hint list (localized or future-named adapters) misses something.
        return ni.GetIPProperties().GatewayAddresses.Any(
            g => g.Address.AddressFamily == AddressFamily.InterNetwork);
    }

    // Prefer the 192.168/10/172 file-sharing range over other private space.
    private static int Rank(IPAddress ip)
    {
        // Lower rank sorts first; OrderBy is stable, so equal ranks keep the interface enumeration
        // order.
        var b = ip.GetAddressBytes();
        if (b[0] == 192 && b[1] == 168) { return 0; }
        if (b[0] == 10) { return 1; }
        if (b[0] == 172 && b[1] is >= 16 and <= 31) { return 2; }
        return 3;
    }

    public List<string> LanCandidates()
    {
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(IsRealLan)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Select(ua => ua.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .OrderBy(Rank)
            .Select(a => a.ToString())
            .Distinct()
            .ToList();
    }

    public string LocalIPv4()
    {
        var list = LanCandidates();
        if (list.Count > 0) { return list[0]; }
        // Fallback: default route.
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no packet; it only makes the OS pick the outbound
            // route and local address. The environment variable replaces the probe destination.
            s.Connect(Environment.GetEnvironmentVariable("NORSABEX_ROUTE_PROBE") ?? "8.8.8.8", 65530);
            if (s.LocalEndPoint is IPEndPoint ep) { return ep.Address.ToString(); }
        }
        catch { }
        // Last resort when no route exists; a phone cannot reach this address.
        return "127.0.0.1";
    }

    // Loopback, private IPv4 ranges and link-local only.
    private static bool IsAllowedPeer(IPAddress ip)
    {
        // Checked before the family test so IPv6 loopback (::1) is still accepted.
        if (IPAddress.IsLoopback(ip)) { return true; }
        // Mapped addresses are unwrapped so an IPv4 peer seen through a dual-stack socket gets the
        // IPv4 range checks.
        if (ip.IsIPv4MappedToIPv6) { ip = ip.MapToIPv4(); }
        if (ip.AddressFamily != AddressFamily.InterNetwork) { return false; }
        var b = ip.GetAddressBytes();
        if (b[0] == 10) { return true; }
        if (b[0] == 192 && b[1] == 168) { return true; }
        if (b[0] == 172 && b[1] is >= 16 and <= 31) { return true; }
        return b[0] == 169 && b[1] == 254;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // Binds every interface; only the IsAllowedPeer check in AcceptLoop limits who gets
        // through.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        OnLog?.Invoke($"Listening on {LocalIPv4()}:{_port} (LAN devices only)");
        var lan = LanCandidates();
        if (lan.Count > 1)
        {
            OnLog?.Invoke("Other addresses: " + string.Join(", ", lan.Skip(1)));
        }
        // Not awaited; AcceptLoop catches its own exceptions and ends when the token is cancelled.
        _ = AcceptLoop(_cts.Token);
    }

    public void Stop()
    {
        // Cancelling also reaches every running HandleClient and scan loop through the shared
        // token.
        _cts?.Cancel();
        _listener?.Stop();
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct);
                var peer = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
                if (peer == null || !IsAllowedPeer(peer))
                {
                    OnLog?.Invoke($"✗ Refused non-local connection from {peer}");
                    client.Dispose();
                    continue;
                }

                // Increment first, then compare, so two racing accepts cannot both take the last
                // slot; the refused path undoes its own increment.
                if (Interlocked.Increment(ref _clientCount) > MaxConcurrentClients)
                {
                    Interlocked.Decrement(ref _clientCount);
                    OnLog?.Invoke("✗ Refused connection: too many clients");
                    client.Dispose();
                    continue;
                }

                // The continuation runs whether HandleClient completes, faults or is cancelled, so
                // every admitted client frees its slot exactly once.
                _ = HandleClient(client, peer, ct).ContinueWith(_ => Interlocked.Decrement(ref _clientCount),
                    TaskScheduler.Default);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { OnLog?.Invoke("Accept error: " + ex.Message); }
        }
    }

    /// <summary>
    /// Blocks only once MaxFailedHandshakes is reached. An expired entry is deleted even below that
    /// count, so old failures stop adding up.
    /// </summary>
    private bool IsLockedOut(IPAddress peer)
    {
        var key = peer.ToString();
        if (!_failures.TryGetValue(key, out var f)) { return false; }
        // An expired lockout is forgotten.
        if (DateTime.UtcNow >= f.Until)
        {
            _failures.TryRemove(key, out _);
            return false;
        }
        return f.Count >= MaxFailedHandshakes;
    }

    /// <summary>
    /// Each failure pushes the expiry to 5 minutes after itself. Five wrong proofs, each within 5
    /// minutes of the previous one, block the address until 5 minutes after the last.
    /// </summary>
    private void RecordFailure(IPAddress peer) => _failures.AddOrUpdate(peer.ToString(),
        (1, DateTime.UtcNow.Add(HandshakeLockout)),
        (_, prev) => (prev.Count + 1, DateTime.UtcNow.Add(HandshakeLockout)));

    private async Task HandleClient(TcpClient client, IPAddress? peer, CancellationToken ct)
    {
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        OnLog?.Invoke("Phone connected: " + remote);
        try
        {
            using (client)
            {
                var stream = client.GetStream();

                // peer is non-null here because AcceptLoop only passes addresses that passed
                // IsAllowedPeer.
                if (IsLockedOut(peer!))
                {
                    OnLog?.Invoke($"✗ {remote} is temporarily blocked after repeated wrong pairing codes");
                    return;
                }

                // Bound everything that happens before the peer proves it holds
                // the pairing token. A connection that goes quiet mid-exchange
                // is dropped here instead of parking a pool slot indefinitely.
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One 10-second budget covers both the hello and the auth read together; the scan
                // loop later runs on ct alone, with no timeout.
                handshake.CancelAfter(HandshakeTimeout);

                // A closed connection returns null, which Parse turns into null, so it fails the
                // hello check below.
                var hello = await ReadLineAsync(stream, handshake.Token);
                var hm = Parse(hello);
                if (hm?.t != "hello") { OnLog?.Invoke("✗ Bad handshake"); return; }
                // Without a device_id the fallback is "ip:port", and the port changes each
                // connection, so every reconnect looks like a new device.
                var deviceId = remote; // fallback to remote ep
                string? deviceName = null;
                bool wantsAuto = false;
                // Wire version fields stay 0 when the phone omits them.
                int phoneVer = 0, phoneMin = 0;
                string phoneApp = "?";
                try
                {
                    // Optional fields are read type-checked from the raw JSON. If GetInt32 throws
                    // (for example on 3.5), the catch leaves this and all later fields at their
                    // defaults.
                    using var doc = JsonDocument.Parse(hello);
                    if (doc.RootElement.TryGetProperty("device", out var dv) && dv.ValueKind == JsonValueKind.String) deviceName = dv.GetString();
                    if (doc.RootElement.TryGetProperty("auto", out var av) && av.ValueKind == JsonValueKind.True) wantsAuto = true;
                    if (doc.RootElement.TryGetProperty("device_id", out var idv) && idv.ValueKind == JsonValueKind.String)
                    {
                        var id = idv.GetString();
                        if (!string.IsNullOrEmpty(id)) deviceId = id;
                    }
                    if (doc.RootElement.TryGetProperty("ver", out var vv) && vv.ValueKind == JsonValueKind.Number) phoneVer = vv.GetInt32();
                    if (doc.RootElement.TryGetProperty("min_ver", out var mv) && mv.ValueKind == JsonValueKind.Number) phoneMin = mv.GetInt32();
                    if (doc.RootElement.TryGetProperty("app_ver", out var av2) && av2.ValueKind == JsonValueKind.String) phoneApp = av2.GetString() ?? "?";
                }
                catch { }

                // Refuse protocol-incompatible peers BEFORE auth with a specific
                // message, and raise the compat notice so the UI can show it.
                var compat = Compat.Check(phoneVer, phoneMin);
                if (compat is not null)
                {
                    OnLog?.Invoke(compat == "agent_too_old"
                        ? $"✗ A phone running Norsabex {phoneApp} needs a newer CynoTro than this ({Compat.AgentVersion}) — update from the banner or receiver-downloads.example/download"
                        : $"✗ Phone running Norsabex {phoneApp} is too old for this CynoTro — update Norsabex on the phone from Google Play");
                    OnCompatIssue?.Invoke(compat, phoneApp);
                    // No failure is recorded on this path or the auto-connect path; only a wrong
                    // proof counts toward lockout.
                    WriteLine(stream, Compat.WelcomeIncompatible(compat));
                    return;
                }

                // Receiver-side kill switch for remembered-phone auto-connect.
                if (wantsAuto && !AllowAutoConnect())
                {
                    OnLog?.Invoke("✗ Auto-connect refused: \"Allow remembered phones to auto-connect\" is off (Devices tab)");
                    WriteLine(stream, Compat.WelcomeAutoOff());
                    return;
                }

                // A new nonce per connection means a proof seen on one connection is worthless on
                // the next.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                WriteLine(stream, "{\"t\":\"challenge\",\"nonce\":\"" + nonce + "\"}");

                var authLine = await ReadLineAsync(stream, handshake.Token);
                var auth = Parse(authLine);
                // Hex of HMAC-SHA256 keyed by the token over the nonce: always 64 lowercase
                // characters.
                var expected = Proof(Token, nonce);
                if (auth?.t != "auth" || !FixedTimeEquals(auth.proof, expected))
                {
                    RecordFailure(peer!);
                    OnLog?.Invoke("✗ Rejected: wrong pairing code — re-scan the CURRENT QR");
                    WriteLine(stream, "{\"t\":\"welcome\",\"ok\":false}");
                    return;
                }
                // A correct proof clears the address's failure history.
                _failures.TryRemove(peer!.ToString(), out _);

                OnLog?.Invoke($"✓ Paired: {auth.device ?? deviceName ?? "phone"} (Norsabex {phoneApp})");
                OnPhonePaired?.Invoke(deviceId, auth.device ?? deviceName, phoneApp);
                // Tell the phone the pairing succeeded.
                WriteLine(stream, Compat.WelcomeOk());

                var phone = new WifiClient(stream, deviceId);
                // Registered only after the welcome is written, so broadcasts never reach a phone
                // that is still handshaking.
                _live[phone] = 1;
                try
                {
                    await ReadScanLoop(stream, phone, ct);
                }
                finally
                {
                    _live.TryRemove(phone, out _);
                    ClientGone?.Invoke(phone);
                    // OnPhoneGone fires only when no other live connection carries the same
                    // DeviceId.
                    if (!_live.Keys.Any(c => c.DeviceId == deviceId)) OnPhoneGone?.Invoke(deviceId);
                }
            }
        }
        catch (OperationCanceledException) { OnLog?.Invoke("Handshake timed out: " + remote); }
        catch (Exception ex) { OnLog?.Invoke("Client error: " + ex.Message); }
        finally { OnLog?.Invoke("Phone disconnected: " + remote); }
    }

    private async Task ReadScanLoop(NetworkStream stream, WifiClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var line = await ReadLineAsync(stream, ct);
            if (line is null) { break; }
            // Blank lines are skipped without a reply.
            if (line.Length == 0) { continue; }
            var m = Parse(line);
            if (m?.t == "scan")
            {
                // A scan with empty text is neither raised nor acknowledged.
                if (!string.IsNullOrEmpty(m.text))
                {
                    OnLog?.Invoke($"← scan received ({m.text.Length} chars)");
                    OnScan?.Invoke(m);
                    WriteLine(stream, "{\"t\":\"ack\",\"id\":" + m.id + "}");
                }
            }
            else if (m?.t == "clip")
            {
                // Clipboard text over 10,000 chars is dropped without a reply.
                if (!string.IsNullOrEmpty(m.text) && m.text.Length <= 10_000)
                {
                    OnClip?.Invoke(m.text);
                }
            }
            else if (Router is not null && m?.t is { } mt && (mt.StartsWith("session.") || mt.StartsWith("sync.")))
            {
                try
                {
                    // Clone detaches the element from the document, which is disposed when this
                    // block ends while Router may still hold it.
                    using var doc = JsonDocument.Parse(line);
                    var reply = await Router(doc.RootElement.Clone(), client);
                    if (reply is not null)
                    {
                        await client.SendAsync(reply);
                    }
                }
                catch (Exception ex) { OnLog?.Invoke("Session message error: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// 256 KiB per line, counted in bytes without the newline.
    /// </summary>
    private const int MaxLineBytes = 256 * 1024;
    private const int MaxConcurrentClients = 200;
    private const int MaxFailedHandshakes = 5;
    private int _clientCount;

    /// <summary>Reads a LF-terminated UTF-8 line. Returns null on clean EOF;
    /// throws <see cref="InvalidDataException"/> if the line exceeds the cap.</summary>
    private static async Task<string?> ReadLineAsync(NetworkStream stream, CancellationToken ct)
    {
        // One byte per read so nothing past the newline is consumed; the next call starts exactly
        // at the next line, with no buffer carried between calls.
        var one = new byte[1];
        var ms = new MemoryStream();
        while (true)
        {
            int n;
            try { n = await stream.ReadAsync(one, ct); }
            catch (IOException) { return null; }
            if (n == 0) { return null; }
            if (one[0] == (byte)'\n') { break; }
            // Checked before writing: a line of exactly MaxLineBytes is accepted, one more byte
            // throws.
            if (ms.Length >= MaxLineBytes) { throw new InvalidDataException("Line too long"); }
            ms.WriteByte(one[0]);
        }
        // Trim strips a trailing '\r', so CRLF-terminated lines parse the same as LF.
        return Encoding.UTF8.GetString(ms.ToArray()).Trim();
    }

    private ScanMessage? Parse(string? line)
    {
        // Blank input returns null without logging.
        if (string.IsNullOrWhiteSpace(line)) { return null; }
        try { return JsonSerializer.Deserialize<ScanMessage>(line, JsonOpts); }
        catch (Exception ex) { OnLog?.Invoke("Bad message: " + ex.Message); return null; }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public static string Proof(string token, string nonce)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(token));
        var mac = h.ComputeHash(Encoding.UTF8.GetBytes(nonce));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    private static bool FixedTimeEquals(string? a, string? b)
    {
        if (a is null || b is null) { return false; }
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // Lengths differ only when the proof is malformed; equal-length inputs are compared in
        // constant time.
        return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    private static void WriteLine(NetworkStream stream, string json)
    {
        try
        {
            var data = Encoding.UTF8.GetBytes(json + "\n");
            // Synchronous and error-swallowing: the caller cannot tell whether the line reached
            // the phone.
            stream.Write(data, 0, data.Length);
        }
        catch { }
    }
}
