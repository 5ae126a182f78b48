using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace RelayStandIn;

/// <summary>
/// A stand-in for the hosted Norsabex relay (wss://relay.example/relay/ws), which
/// can't be had here, so the internet link runs on this machine. It is not the
/// real service: one process, rooms in memory. It only passes frames on and never
/// decrypts them.
///
/// /relay/ws?room=R&amp;role=pc|phone&amp;join=J: the first connection to a room fixes
/// its join token; binary frames from the pc go to every phone of the room, frames
/// from a phone go to the pc; the pc hears {"t":"peer","phones":N} when it connects
/// and whenever a phone comes or goes.
/// </summary>
public static class Relay
{
    /// <summary>The relay's frame cap (RelayCrypto.MaxFrameBytes); a larger frame is not forwarded.</summary>
    public const int MaxFrameBytes = 65536;

    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _lock = new(1, 1);

        public WebSocket Socket => socket;

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _lock.WaitAsync();
            try { await socket.SendAsync(data, type, true, CancellationToken.None); }
            catch { /* its own receive loop notices the dead socket */ }
            finally { _lock.Release(); }
        }
    }

    private sealed class Room(string join)
    {
        public string Join => join;
        public Peer? Pc;
        public readonly ConcurrentDictionary<Peer, byte> Phones = new();

        public Task PeerCountAsync()
            => Pc?.SendAsync(Encoding.UTF8.GetBytes("{\"t\":\"peer\",\"phones\":" + Phones.Count + "}"),
                WebSocketMessageType.Text) ?? Task.CompletedTask;
    }

    /// <summary>The relay app; it listens where --urls says.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var rooms = new ConcurrentDictionary<string, Room>();
        app.UseWebSockets();
        app.Map("/relay/ws", async context =>
        {
            string room = context.Request.Query["room"].ToString(), join = context.Request.Query["join"].ToString();
            var role = context.Request.Query["role"].ToString();
            if (!context.WebSockets.IsWebSocketRequest || room.Length == 0 || join.Length == 0 || role is not ("pc" or "phone"))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var r = rooms.GetOrAdd(room, _ => new Room(join));
            if (r.Join != join)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var peer = new Peer(socket);
            if (role == "pc") r.Pc = peer;
            else r.Phones[peer] = 0;
            await r.PeerCountAsync();
            try
            {
                await PumpAsync(peer, role == "pc", r, context.RequestAborted);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                if (role == "pc") Interlocked.CompareExchange(ref r.Pc, null, peer);
                else if (r.Phones.TryRemove(peer, out _)) await r.PeerCountAsync();
            }
        });
        return app;
    }

    private static async Task PumpAsync(Peer from, bool isPc, Room room, CancellationToken ct)
    {
        var buffer = new byte[MaxFrameBytes + 1];
        while (from.Socket.State == WebSocketState.Open)
        {
            int len = 0;
            var tooBig = false;
            ValueWebSocketReceiveResult result;
            do
            {
                if (len == buffer.Length)
                {
                    tooBig = true; // drain the rest, forward nothing
                    len = 0;
                }
                result = await from.Socket.ReceiveAsync(buffer.AsMemory(len), ct);
                len += result.Count;
            } while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                await from.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return;
            }
            if (result.MessageType != WebSocketMessageType.Binary || tooBig || len > MaxFrameBytes) continue;

            var frame = buffer[..len];
            if (!isPc)
            {
                if (room.Pc is { } pc) await pc.SendAsync(frame, WebSocketMessageType.Binary);
                continue;
            }
            foreach (var phone in room.Phones.Keys) await phone.SendAsync(frame, WebSocketMessageType.Binary);
        }
    }
}
