using System.Security.Cryptography;
using System.Text;

namespace CynoTro.Net;

/// <summary>Relay pairing secret math: room id, join token and frame key are HKDF-derived from the shared secret.</summary>
public sealed class RelayCrypto
{
    public const string RelayUrl = "wss://relay.example/relay/ws";     // default (override: NORSABEX_RELAY_URL)
    /// <summary>
    /// Messages longer than this are discarded by RelayClient's receive loop.
    /// </summary>
    public const int MaxFrameBytes = 65536;                           // relay cap; app payloads are tiny

    public string RoomId { get; }
    public string JoinToken { get; }
    readonly byte[] _key;                       // aes256-gcm
    /// <summary>
    /// The key is the same on every run while the counter restarts at 0, so this random prefix
    /// keeps nonces from repeating across instances.
    /// </summary>
    readonly byte[] _senderId = RandomNumberGenerator.GetBytes(4);
    long _counter;

    public RelayCrypto(byte[] secret)
    {
        // NewSecret yields 32 bytes; 16 is the lowest accepted.
        if (secret.Length < 16) throw new ArgumentException("secret too short");
        // Separate info labels make room id, join token and key independent of each other.
        RoomId = B64Url(Derive(secret, "room", 16));
        JoinToken = B64Url(Derive(secret, "join", 32));
        _key = Derive(secret, "aes", 32);
    }

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(32);

    /// <summary>HKDF-SHA256(secret, salt=norsabex-relay-v1, info).</summary>
    static readonly byte[] Salt = Encoding.UTF8.GetBytes("norsabex-relay-v1");

    /// <summary>
    /// Deterministic, so a phone holding the same secret derives the same room, token and key.
    /// </summary>
    static byte[] Derive(byte[] secret, string info, int len) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, len, Salt, Encoding.UTF8.GetBytes(info));

    /// <summary>[0x01][12 nonce][ciphertext][16 tag] — version byte 0x01; nonce = sender-id(4) || counter(8 BE). The
    /// version byte is bound as AEAD AAD so a 0x01 frame can't be replayed under a future 0x02 key.</summary>
    public byte[] Encrypt(string plaintextJson)
    {
        var pt = Encoding.UTF8.GetBytes(plaintextJson);
        var nonce = new byte[12];
        _senderId.CopyTo(nonce, 0);
        // Atomic because several senders may encrypt at once; the first frame uses counter 1.
        var c = Interlocked.Increment(ref _counter);
        // Big-endian: counter 1 gives nonce bytes 4 to 11 as 00 00 00 00 00 00 00 01.
        for (int i = 0; i < 8; i++) nonce[4 + i] = (byte)(c >> (56 - 8 * i));
        // Overhead is 29 bytes: a 100-byte JSON becomes a 129-byte frame.
        var frame = new byte[1 + 12 + pt.Length + 16];
        frame[0] = 1;
        nonce.CopyTo(frame, 1);
        using var gcm = new AesGcm(_key, 16);
        gcm.Encrypt(nonce, pt, frame.AsSpan(13, pt.Length), frame.AsSpan(13 + pt.Length, 16), frame.AsSpan(0, 1));
        return frame;
    }

    public string? Decrypt(ReadOnlySpan<byte> frame)
    {
        // 29 bytes is the frame size of an empty plaintext.
        if (frame.Length < 29 || frame[0] != 1) return null;
        try
        {
            var nonce = frame.Slice(1, 12);
            var body = frame.Slice(13);
            var ct = body[..^16];
            var tag = body[^16..];
            var pt = new byte[ct.Length];
            using var gcm = new AesGcm(_key, 16);
            gcm.Decrypt(nonce, ct, tag, pt, frame.Slice(0, 1));
            return Encoding.UTF8.GetString(pt);
        }
        catch { return null; }
    }

    /// <summary>
    /// Unpadded: 32 bytes encode to 43 characters.
    /// </summary>
    public static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? FromB64Url(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try
        {
            var t = s.Trim().Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of 4: 43 characters get one '=' to make 44.
            t = t.PadRight(t.Length + (4 - t.Length % 4) % 4, '=');
            return Convert.FromBase64String(t);
        }
        catch { return null; }
    }
}
