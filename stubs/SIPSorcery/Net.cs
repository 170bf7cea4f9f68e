// Stand-in for SIPSorcery.Net, which the NuGet registry here does not serve: only what WebRtcPeer
// calls. There is no real WebRTC and no STUN (the configured ICE servers are ignored). Two peers
// meet over loopback TCP: the offerer listens on 127.0.0.1 and announces that address as its one
// candidate, the answerer connects to it. Data channels and video samples share the socket, each
// message framed as [kind:1][length:4][body]; TCP keeps them ordered and reliable, so the
// RTCDataChannelInit options have nothing to change.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCPeerConnectionState { connecting, connected, disconnected, failed, closed }
public enum RTCIceConnectionState { checking, connected }
public enum RTCIceGatheringState { gathering, complete }
public enum RTCDataChannelState { connecting, open, closed }
public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK }
public enum MediaStreamStatusEnum { SendRecv }
public enum DataChannelPayloadProtocols { WebRTC_Binary }

public sealed class RTCIceServer { public string? urls { get; set; } }
public sealed class RTCConfiguration { public List<RTCIceServer>? iceServers { get; set; } }
public sealed class RTCDataChannelInit { public bool? ordered { get; set; } public ushort? maxRetransmits { get; set; } }

public sealed class MediaStreamTrack(List<VideoFormat> capabilities, MediaStreamStatusEnum status)
{
    public List<VideoFormat> Capabilities { get; } = capabilities;
    public MediaStreamStatusEnum StreamStatus { get; } = status;
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
    public string toJSON() => JsonSerializer.Serialize(new { type = type.ToString(), sdp });
    public static bool TryParse(string json, out RTCSessionDescriptionInit init)
    {
        init = new();
        try
        {
            var doc = JsonDocument.Parse(json).RootElement;
            init.type = Enum.Parse<RTCSdpType>(doc.GetProperty("type").GetString()!);
            init.sdp = doc.GetProperty("sdp").GetString()!;
            return true;
        }
        catch { return false; }
    }
}

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public static bool TryParse(string json, out RTCIceCandidateInit init)
    {
        init = new();
        try { init.candidate = JsonDocument.Parse(json).RootElement.GetProperty("candidate").GetString()!; return true; }
        catch { return false; }
    }
}

public sealed class RTCIceCandidate(string candidate)
{
    public string candidate { get; } = candidate;
    /// <summary>
    /// sdpMid and sdpMLineIndex are fixed values in this stub, whatever media section the candidate
    /// belongs to, while SIPSorcery's toJSON writes the candidate's own sdpMid and sdpMLineIndex.
    /// </summary>
    public string toJSON() => JsonSerializer.Serialize(new { candidate, sdpMid = "0", sdpMLineIndex = 0 });
}

public sealed class RTCDataChannel(RTCPeerConnection pc, string label)
{
    private long _buffered;
    public string label { get; } = label;
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;
    /// <summary>Bytes handed to send and not yet written to the socket.</summary>
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);
    public event Action? onopen;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(byte[] data)
    {
        if (readyState != RTCDataChannelState.open) throw new InvalidOperationException("data channel is not open");
        Interlocked.Add(ref _buffered, data.Length);
        var lbl = Encoding.UTF8.GetBytes(label);
        pc.Write(RTCPeerConnection.DataKind, [(byte)lbl.Length, .. lbl, .. data], () => Interlocked.Add(ref _buffered, -data.Length));
    }

    internal void Open() { readyState = RTCDataChannelState.open; onopen?.Invoke(); }
    internal void Deliver(byte[] data) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_Binary, data);
}

public sealed class RTCPeerConnection
{
    internal const byte OpenKind = 1, DataKind = 2, VideoKind = 3;

    private readonly object _gate = new();
    private readonly List<RTCDataChannel> _channels = new();
    private readonly Channel<(byte Kind, byte[] Body, Action? Written)> _out = Channel.CreateUnbounded<(byte, byte[], Action?)>();
    private List<VideoFormat> _local = new();
    private List<VideoFormat>? _remote;
    private VideoFormat _video;
    private TcpListener? _listener;
    private TcpClient? _tcp;
    private RTCIceCandidateInit? _waitingCandidate;
    private bool _connected, _closed;

    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<List<VideoFormat>>? OnVideoFormatsNegotiated;
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;
    public event Action<RTCDataChannel>? ondatachannel;

    public RTCPeerConnection(RTCConfiguration? configuration = null) { }

    public void addTrack(MediaStreamTrack track) => _local = track.Capabilities;

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var dc = new RTCDataChannel(this, label);
        lock (_gate) _channels.Add(dc);
        return Task.FromResult(dc);
    }

    /// <summary>
    /// The SDP here holds only one m-line and its rtpmap lines, with no ICE credentials,
    /// fingerprint or data-channel section, unlike SIPSorcery's createOffer and createAnswer, which
    /// build a full session description.
    /// </summary>
    public RTCSessionDescriptionInit createOffer() => new() { type = RTCSdpType.offer, sdp = Sdp() };
    public RTCSessionDescriptionInit createAnswer() => new() { type = RTCSdpType.answer, sdp = Sdp() };

    // One m-line and an rtpmap per format of the local track, e.g. "a=rtpmap:96 H264/90000".
    private string Sdp() => "v=0\r\nm=video 9 RTP/AVP " + string.Join(' ', _local.Select(f => f.FormatID)) + "\r\n"
        + string.Concat(_local.Select(f => $"a=rtpmap:{f.FormatID} {f.Codec}/{f.ClockRate}\r\n"));

    private static List<VideoFormat> ParseFormats(string sdp) =>
        sdp.Split("\r\n").Where(l => l.StartsWith("a=rtpmap:")).Select(l =>
        {
            var p = l["a=rtpmap:".Length..].Split(' ', '/');
            return Enum.TryParse<VideoCodecsEnum>(p[1], out var codec) ? new VideoFormat(codec, int.Parse(p[0]), int.Parse(p[2]), "") : (VideoFormat?)null;
        }).OfType<VideoFormat>().ToList();

    /// <summary>The offerer starts listening here and announces its one candidate.</summary>
    public Task setLocalDescription(RTCSessionDescriptionInit desc)
    {
        // An answer sets nothing and starts nothing in this stub, and a second offer is ignored,
        // whereas SIPSorcery's setLocalDescription records a local description of either type.
        if (desc.type != RTCSdpType.offer || _listener != null) return Task.CompletedTask;
        var listener = _listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            try { Attach(await listener.AcceptTcpClientAsync()); }
            catch { }   // closed before the answerer came
            finally { listener.Stop(); }
        });
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
        onicecandidate?.Invoke(new RTCIceCandidate($"candidate:1 1 tcp 1 127.0.0.1 {((IPEndPoint)listener.LocalEndpoint).Port} typ host"));
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit desc)
    {
        RTCIceCandidateInit? waiting;
        lock (_gate) { _remote = ParseFormats(desc.sdp); waiting = _waitingCandidate; _waitingCandidate = null; }
        if (waiting != null) addIceCandidate(waiting);
        TryConnect();
        // This stub's result enum has only OK, so any SDP, even one with no rtpmap line the parser
        // accepts, is taken. SIPSorcery checks the remote description and can return an error
        // value.
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>The answerer connects to the offerer's candidate once it has the remote offer.</summary>
    public void addIceCandidate(RTCIceCandidateInit init)
    {
        lock (_gate) if (_remote == null) { _waitingCandidate = init; return; }
        var p = init.candidate.Split(' ');   // candidate:1 1 tcp 1 <address> <port> typ host
        var tcp = new TcpClient();
        _ = Task.Run(async () =>
        {
            try { await tcp.ConnectAsync(IPAddress.Parse(p[4]), int.Parse(p[5])); Attach(tcp); }
            catch { tcp.Dispose(); onconnectionstatechange?.Invoke(RTCPeerConnectionState.failed); }
        });
    }

    private void Attach(TcpClient tcp)
    {
        lock (_gate) { if (_closed) { tcp.Dispose(); return; } _tcp = tcp; }
        tcp.NoDelay = true;
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
        _ = Task.Run(() => WriteLoop(tcp.GetStream()));
        TryConnect();   // before reading, so that what arrives finds the video sink and channels set up
        _ = Task.Run(() => ReadLoop(tcp));
    }

    /// <summary>With both the socket and the remote description: connected, formats, channels.</summary>
    private void TryConnect()
    {
        List<VideoFormat> shared;
        RTCDataChannel[] mine;
        lock (_gate)
        {
            if (_connected || _closed || _tcp == null || _remote == null) return;
            _connected = true;
            shared = _local.Where(l => _remote.Any(r => r.Codec == l.Codec)).ToList();
            if (shared.Count > 0) _video = shared[0];
            mine = _channels.ToArray();
        }
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
        OnVideoFormatsNegotiated?.Invoke(shared);
        foreach (var dc in mine)   // only the offerer holds channels of its own by now
        {
            Write(OpenKind, Encoding.UTF8.GetBytes(dc.label), null);
            dc.Open();
        }
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample)
    {
        var body = new byte[4 + sample.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(body, durationRtpUnits);
        sample.CopyTo(body, 4);
        if (_connected) Write(VideoKind, body, null);
    }

    internal void Write(byte kind, byte[] body, Action? written) => _out.Writer.TryWrite((kind, body, written));

    private async Task WriteLoop(NetworkStream stream)
    {
        var head = new byte[5];
        try
        {
            await foreach (var (kind, body, written) in _out.Reader.ReadAllAsync())
            {
                head[0] = kind;
                BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(1), body.Length);
                await stream.WriteAsync(head);
                await stream.WriteAsync(body);
                written?.Invoke();
            }
        }
        catch { }   // the socket went away: ReadLoop reports it
    }

    private async Task ReadLoop(TcpClient tcp)
    {
        var stream = tcp.GetStream();
        var remote = (IPEndPoint)tcp.Client.RemoteEndPoint!;
        var head = new byte[5];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(head);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(1))];
                await stream.ReadExactlyAsync(body);
                if (head[0] == OpenKind)
                {
                    var dc = new RTCDataChannel(this, Encoding.UTF8.GetString(body));
                    lock (_gate) _channels.Add(dc);
                    ondatachannel?.Invoke(dc);
                    dc.Open();
                }
                else if (head[0] == DataKind)
                {
                    var label = Encoding.UTF8.GetString(body, 1, body[0]);
                    RTCDataChannel? dc;
                    lock (_gate) dc = _channels.FirstOrDefault(c => c.label == label);
                    dc?.Deliver(body[(1 + body[0])..]);
                }
                else if (head[0] == VideoKind)
                {
                    OnVideoFrameReceived?.Invoke(remote, BinaryPrimitives.ReadUInt32LittleEndian(body), body[4..], _video);
                }
            }
        }
        catch { }
        Shut(RTCPeerConnectionState.disconnected);
    }

    public void close() => Shut(RTCPeerConnectionState.closed);

    private void Shut(RTCPeerConnectionState state)
    {
        RTCDataChannel[] all;
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            all = _channels.ToArray();
        }
        _out.Writer.TryComplete();
        _tcp?.Dispose();
        _listener?.Stop();
        foreach (var dc in all) dc.readyState = RTCDataChannelState.closed;
        onconnectionstatechange?.Invoke(state);
    }
}
