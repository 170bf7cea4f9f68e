// Stand-in for AIdesk's relay server (see Program.cs).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using AIdesk.Shared;

namespace AIdesk.Relay;

public static class RelayServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:8787");
        var app = builder.Build();
        var hub = new Hub(builder.Configuration["AIDESK_ACCESS_TOKEN"] ?? "");
        app.UseWebSockets();
        app.Map("/ws", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            await hub.Serve(await ctx.WebSockets.AcceptWebSocketAsync());
        });
        return app;
    }
}

/// <summary>One WebSocket; what is sent to it goes out in order through one queue.</summary>
internal sealed class Conn
{
    private readonly Channel<(byte[] Data, WebSocketMessageType Type)> _out = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();
    public readonly WebSocket Ws;
    public string? Id;
    public Link? Link;

    public Conn(WebSocket ws) { Ws = ws; _ = Task.Run(Pump); }

    public void Send(byte[] data, WebSocketMessageType type) => _out.Writer.TryWrite((data, type));
    public void Send(SignalMessage m) => Send(JsonSerializer.SerializeToUtf8Bytes(m, Protocol.Json), WebSocketMessageType.Text);
    public void Complete() => _out.Writer.TryComplete();

    private async Task Pump()
    {
        try { await foreach (var (data, type) in _out.Reader.ReadAllAsync()) await Ws.SendAsync(data, type, true, CancellationToken.None); }
        catch { }
    }
}

/// <summary>A guest's request to a host (Rt null) or, once accepted, their session.</summary>
internal sealed class Link(string hostId, string guestId)
{
    public readonly string HostId = hostId, GuestId = guestId;
    public Conn? Host, Guest;   // null while that side is dropped
    public string? Rt;
}

internal sealed class Hub(string accessToken)
{
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    private readonly Dictionary<string, string?> _keys = new();   // id -> device key
    private readonly Dictionary<string, Conn> _online = new();
    private readonly Dictionary<string, Link> _sessions = new();  // rt -> session

    public async Task Serve(WebSocket ws)
    {
        var c = new Conn(ws);
        var buf = new byte[64 * 1024];
        using var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var data = msg.ToArray();
                msg.SetLength(0);
                lock (_gate)
                {
                    if (r.MessageType == WebSocketMessageType.Binary) { if (c.Link?.Rt != null) Other(c)?.Send(data, WebSocketMessageType.Binary); }
                    else if (JsonSerializer.Deserialize<SignalMessage>(data, Protocol.Json) is { } m) OnSignal(c, m);
                }
            }
        }
        catch { }
        lock (_gate) Dropped(c);
        c.Complete();
    }

    private static SignalMessage Error(string code, string message) => new() { T = Signal.Error, Code = code, Message = message };

    private Conn? Other(Conn c) => c.Link is { } l ? (l.Host == c ? l.Guest : l.Host) : null;

    private void OnSignal(Conn c, SignalMessage m)
    {
        if (c.Id == null && m.T != Signal.Hello) return;
        var l = c.Link;
        switch (m.T)
        {
            case Signal.Hello: Hello(c, m); break;
            case Signal.Connect: Connect(c, m.Id ?? ""); break;
            case Signal.Probe:
                c.Send(new SignalMessage { T = Signal.Presence, Online = (m.Ids ?? []).Where(_online.ContainsKey).ToArray() });
                break;
            case Signal.Challenge or Signal.AuthFail when l is { Rt: null } && l.Host == c:
            case Signal.Auth when l is { Rt: null } && l.Guest == c:
            case Signal.Sdp or Signal.Ice when l is { Rt: not null }:
                Other(c)?.Send(m);
                break;
            case Signal.Accept when l is { Rt: null, Guest: not null } && l.Host == c:
                l.Rt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _sessions[l.Rt] = l;
                c.Send(new SignalMessage { T = Signal.SessionStart, Role = "host", Rt = l.Rt });
                l.Guest.Send(new SignalMessage { T = Signal.SessionStart, Role = "viewer", Rt = l.Rt });
                break;
            case Signal.Decline when l is { Rt: null } && l.Host == c:
                l.Guest?.Send(new SignalMessage { T = Signal.Declined });
                End(l);
                break;
            case Signal.Bye when l != null: End(l, c); break;
            case Signal.Resume: Resume(c, m.Rt); break;
        }
    }

    private void Hello(Conn c, SignalMessage m)
    {
        if (accessToken != "" && m.Token != accessToken) { c.Send(Error("unauthorized", "رمز الوصول إلى الخادم غير صحيح.")); return; }
        if (string.IsNullOrEmpty(m.Id)) { c.Send(Error("no-id", "لم يُرسل معرّف الجهاز.")); return; }
        if (_keys.TryGetValue(m.Id, out var dk) && dk != m.Dk) { c.Send(Error("id-taken", "هذا المعرّف مسجّل لجهاز آخر.")); return; }
        _keys[m.Id] = m.Dk;
        // The same device again (a reconnect): the earlier connection is dropped and replaced.
        if (_online.TryGetValue(m.Id, out var old) && old != c) old.Ws.Abort();
        _online[m.Id] = c;
        c.Id = m.Id;
        c.Send(new SignalMessage { T = Signal.Welcome, Id = m.Id });
    }

    private void Connect(Conn c, string id)
    {
        if (c.Link is { Rt: null } pending) End(pending);   // a new request replaces the caller's own
        string? error =
            !_online.TryGetValue(id, out var host) ? "الجهاز المطلوب غير متصل الآن." :
            host == c ? "لا يمكن الاتصال بجهازك نفسه." :
            host.Link != null || c.Link != null ? "الجهاز مشغول بجلسة أو طلب آخر." : null;
        if (error != null) { c.Send(Error("unavailable", error)); return; }
        c.Link = host!.Link = new Link(id, c.Id!) { Host = host, Guest = c };
        c.Send(new SignalMessage { T = Signal.Connecting });
        host.Send(new SignalMessage { T = Signal.Incoming, Id = c.Id });
    }

    /// <summary>Ends a request or session; in a session the other side gets peer-left.</summary>
    private void End(Link l, Conn? from = null)
    {
        if (l.Rt != null) _sessions.Remove(l.Rt);
        foreach (var x in new[] { l.Host, l.Guest })
        {
            if (x?.Link != l) continue;
            x.Link = null;
            if (l.Rt != null && x != from) x.Send(new SignalMessage { T = Signal.PeerLeft });
        }
    }

    private void Dropped(Conn c)
    {
        if (c.Id != null && _online.GetValueOrDefault(c.Id) == c) _online.Remove(c.Id);
        if (c.Link is not { } l) return;
        if (l.Rt == null) { End(l); return; }
        // In a session: hold it for the grace period, unless a reconnect already took this side.
        bool host = l.Host == c;
        if (host) l.Host = null; else if (l.Guest == c) l.Guest = null; else return;
        c.Link = null;
        (l.Host ?? l.Guest)?.Send(new SignalMessage { T = Signal.PeerDropped });
        _ = Task.Delay(Grace).ContinueWith(_ =>
        {
            lock (_gate) if ((host ? l.Host : l.Guest) == null && l.Rt != null && _sessions.ContainsKey(l.Rt)) End(l);
        });
    }

    private void Resume(Conn c, string? rt)
    {
        if (rt == null || !_sessions.TryGetValue(rt, out var l) || (c.Id != l.HostId && c.Id != l.GuestId))
        {
            c.Send(new SignalMessage { T = Signal.PeerLeft });
            return;
        }
        if (c.Id == l.HostId) l.Host = c; else l.Guest = c;
        c.Link = l;
        l.Host?.Send(new SignalMessage { T = Signal.Resumed });
        l.Guest?.Send(new SignalMessage { T = Signal.Resumed });
    }
}
