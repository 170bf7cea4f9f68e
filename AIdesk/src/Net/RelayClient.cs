using System;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIdesk.Shared;

namespace AIdesk.Net;

/// <summary>
/// WebSocket link to the relay: text messages carry signaling JSON, binary messages carry
/// Payload-framed session traffic.
/// </summary>
public sealed class RelayClient : IDisposable
{
    private ClientWebSocket? _ws;
    private readonly SemaphoreSlim _sendLock = new(1, 1);   // ClientWebSocket: إرسال واحد في كل مرة

    public event Action? Connected;
    public event Action<SignalMessage>? SignalReceived;
    public event Action<byte[]>? PayloadReceived;
    /// <summary>Fires once when an open connection drops; not after CloseAsync, Dispose or a new ConnectAsync.</summary>
    public event Action<string>? Faulted;

    public async Task ConnectAsync(string url)
    {
        Drop();
        var ws = new ClientWebSocket();
        try { await ws.ConnectAsync(new Uri(url), CancellationToken.None); }
        catch { ws.Dispose(); throw; }
        _ws = ws;
        Connected?.Invoke();
        _ = Task.Run(() => ReceiveLoop(ws));
    }

    private async Task ReceiveLoop(ClientWebSocket ws)
    {
        var buf = new byte[64 * 1024];
        using var msg = new MemoryStream();
        string reason = "أغلق الخادم الاتصال";
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;   // رسالة مجزأة: تُجمع
                var data = msg.ToArray();
                msg.SetLength(0);
                if (r.MessageType == WebSocketMessageType.Binary) PayloadReceived?.Invoke(data);
                else if (JsonSerializer.Deserialize<SignalMessage>(data, Protocol.Json) is { } m) SignalReceived?.Invoke(m);
            }
        }
        catch (Exception ex) { reason = ex.Message; }
        // A socket that was closed or replaced on purpose is no longer _ws.
        if (Interlocked.CompareExchange(ref _ws, null, ws) == ws) Faulted?.Invoke(reason);
    }

    public Task SendSignalAsync(SignalMessage msg) =>
        SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg, Protocol.Json), WebSocketMessageType.Text);

    public Task SendPayloadAsync(byte[] data) => SendAsync(data, WebSocketMessageType.Binary);

    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        // ConfigureAwait(false): callers on the UI thread may wait on this task (Shutdown).
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try { if (_ws is { State: WebSocketState.Open } ws) await ws.SendAsync(data, type, true, CancellationToken.None).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    public async Task CloseAsync()
    {
        var ws = _ws;
        _ws = null;
        if (ws == null) return;
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); } catch { }
        ws.Dispose();
    }

    private void Drop() { var ws = _ws; _ws = null; ws?.Dispose(); }

    public void Dispose() => Drop();
}
