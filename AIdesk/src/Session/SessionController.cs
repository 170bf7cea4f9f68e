/*
 * Carries one session's traffic on either side. On the host, Start runs a background STA thread
 * that grabs the screen about every 80 ms and scales it to the guest's maximum width. Each frame
 * then goes to the peer's video encoder as raw pixels, or out as a JPEG payload. Payloads from the
 * relay and from the peer share OnPayload. Screen and permission payloads are acted on only by the
 * guest; control, permission requests and quality only by the host; chat and clipboard reach
 * either side. On the guest, decoded video frames and JPEG payloads both come out through
 * FrameReceived.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIdesk.Net;
using AIdesk.Shared;
using SIPSorceryMedia.Abstractions;

namespace AIdesk.Session;

public enum Role { Host, Guest }

/// <summary>
/// One session's traffic in Protocol.cs's Payload framing: the host's screen, the guest's input,
/// chat, permissions, clipboard and quality. While the direct peer is ready, frames go on its
/// frames channel and the rest on its control channel; otherwise everything goes through the relay.
/// </summary>
public sealed class SessionController : IDisposable
{
    /// <summary>
    /// The target interval counts the time spent grabbing and sending.
    /// </summary>
    private const int FrameMs = 80;   // 12.5 إطاراً في الثانية

    private readonly RelayClient _relay;
    private readonly Role _role;
    private WebRtcPeer? _peer;
    private volatile bool _videoTrack;   // from VideoTrackReady until Closed: frames go to the video encoder
    /// <summary>
    /// Written from OnPayload on a receive thread and read by the capture thread, hence volatile.
    /// </summary>
    private volatile int _maxWidth;      // the guest's Quality; 0 = full size
    /// <summary>
    /// SetPermissions swaps in a whole new object; Input.Apply reads whichever one is current.
    /// </summary>
    private PermState _perm = new();
    private CancellationTokenSource? _capture;
    private (int W, int H) _videoSize;

    public bool ForceGdiCapture { get; set; }

    public event Action<BitmapSource>? FrameReceived;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<PermState>? PermissionsChanged;
    public event Action? ControlRequested;
    public event Action<string>? ClipboardReceived;

    public SessionController(RelayClient relay, Role role)
    {
        _relay = relay;
        _role = role;
        _relay.PayloadReceived += OnPayload;
    }

    public void AttachWebRtc(WebRtcPeer peer)
    {
        _peer = peer;
        peer.PayloadReceived += OnPayload;
        peer.VideoTrackReady += OnVideoTrackReady;
        peer.Closed += OnPeerClosed;
        peer.DecodedFrameReceived += OnDecodedFrame;
    }

    private void OnVideoTrackReady() => _videoTrack = true;
    private void OnPeerClosed() => _videoTrack = false;

    /// <summary>The host starts capturing its screen; the guest has nothing to start.</summary>
    public void Start()
    {
        if (_role != Role.Host) return;
        // The thread keeps this token, so Dispose stops the thread started here through _capture.
        var cts = _capture = new CancellationTokenSource();
        var thread = new Thread(() => CaptureLoop(cts.Token)) { IsBackground = true, Name = "screen capture" };
        thread.SetApartmentState(ApartmentState.STA);   // WPF imaging
        thread.Start();
    }

    private void CaptureLoop(CancellationToken ct)
    {
        // Opens the capture on the capture thread, so a failed duplication falls back to GDI here.
        var screen = ScreenCapture.Open(ForceGdiCapture);
        while (!ct.IsCancellationRequested)
        {
            long started = Environment.TickCount64;
            try { if (screen.Grab() is { } frame) SendScreen(frame.Bgra, frame.W, frame.H); }
            catch { screen.Dispose(); screen = ScreenCapture.Open(ForceGdiCapture); }   // e.g. DXGI access lost: open it again
            // Sleeps for the rest of the 80 ms. If grabbing and sending took 30 ms it waits 50;
            // past 80 ms it waits 0. Cancel ends the wait at once.
            ct.WaitHandle.WaitOne(Math.Max(0, FrameMs - (int)(Environment.TickCount64 - started)));
        }
        screen.Dispose();
    }

    private void SendScreen(byte[] bgra, int w, int h)
    {
        BitmapSource? src = null;   // made only where a scale or the JPEG needs it: it copies the whole frame
        int max = _maxWidth;
        if (max > 0 && w > max)
        {
            // For example, w 1920 with max 1280 gives scale 0.6667, turning 1920x1080 into
            // 1280x720.
            double scale = (double)max / w;
            // Bgr32 ignores the fourth byte of each pixel.
            src = new TransformedBitmap(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, bgra, w * 4), new ScaleTransform(scale, scale));
            (w, h) = (src.PixelWidth, src.PixelHeight);
            bgra = new byte[w * h * 4];
            src.CopyPixels(bgra, w * 4, 0);
        }
        if (_videoTrack && _peer is { } peer)
        {
            // The encoder is reset when the frame size changes, for example after the guest picks
            // another quality.
            if ((w, h) != _videoSize) { _videoSize = (w, h); peer.ResetEncoder(); }
            peer.SendRawFrame(bgra, w, h);
            return;
        }
        var jpeg = new JpegBitmapEncoder { QualityLevel = 70 };
        jpeg.Frames.Add(BitmapFrame.Create(src ?? BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, bgra, w * 4)));
        using var ms = new MemoryStream();
        jpeg.Save(ms);
        // Blocks the capture thread until the relay has sent the frame. When the peer is ready,
        // Send returns at once.
        Send(Payload.Frame(PayloadKind.Screen, ms.ToArray()), frame: true).Wait();   // the relay's pace sets the frame rate
    }

    private Task Send(byte[] data, bool frame = false)
    {
        // With no peer, or a peer that is not ready, everything goes through the relay.
        if (_peer is not { IsReady: true } peer) return _relay.SendPayloadAsync(data);
        if (frame) peer.SendFrame(data); else peer.SendControl(data);
        return Task.CompletedTask;
    }

    public void SendChat(string text) => _ = Send(Payload.Json(PayloadKind.Chat, new ChatMessage { Text = text, Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));
    public void SendControl(ControlEvent e) => _ = Send(Payload.Json(PayloadKind.Control, e));
    public void SetPermissions(bool mouse, bool keyboard) { _perm = new PermState { Mouse = mouse, Keyboard = keyboard }; ResyncPermissions(); }
    public void ResyncPermissions() => _ = Send(Payload.Json(PayloadKind.Perm, _perm));
    public void RequestControl() => _ = Send(Payload.Frame(PayloadKind.PermRequest, default));
    public void SendClipboard(string text) => _ = Send(Payload.Json(PayloadKind.Clipboard, new ClipboardMessage { Text = text }));
    public void SendQuality(bool auto, int maxWidth) => _ = Send(Payload.Json(PayloadKind.Quality, new QualityMessage { Auto = auto, MaxWidth = maxWidth }));

    /// <summary>Payloads from the relay and from the peer alike.</summary>
    private void OnPayload(byte[] data)
    {
        if (data.Length == 0) return;
        var (kind, body) = Payload.Read(data, data.Length);
        try
        {
            switch (kind)
            {
                // The when guards make a kind that reaches the wrong role match no case, so it is
                // ignored.
                case PayloadKind.Screen when _role == Role.Guest:
                    // OnLoad decodes from its own copy of the body at once. Freeze lets the UI
                    // thread use a bitmap made on the receive thread.
                    var jpeg = BitmapFrame.Create(new MemoryStream(body.ToArray()), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    jpeg.Freeze();
                    FrameReceived?.Invoke(jpeg);
                    break;
                case PayloadKind.Control when _role == Role.Host:
                    if (Payload.ReadJson<ControlEvent>(body) is { } e) Input.Apply(e, _perm);
                    break;
                case PayloadKind.Chat:
                    if (Payload.ReadJson<ChatMessage>(body) is { } m) ChatReceived?.Invoke(m);
                    break;
                case PayloadKind.Perm when _role == Role.Guest:
                    if (Payload.ReadJson<PermState>(body) is { } p) PermissionsChanged?.Invoke(p);
                    break;
                case PayloadKind.PermRequest when _role == Role.Host:
                    ControlRequested?.Invoke();
                    break;
                case PayloadKind.Clipboard:
                    if (Payload.ReadJson<ClipboardMessage>(body) is { } c) ClipboardReceived?.Invoke(c.Text);
                    break;
                case PayloadKind.Quality when _role == Role.Host:
                    // A MaxWidth of 0 means full size; the capture thread reads the new value on
                    // its next frame.
                    if (Payload.ReadJson<QualityMessage>(body) is { } q) _maxWidth = q.MaxWidth;
                    break;
            }
        }
        catch { }   // a malformed payload is dropped
    }

    private void OnDecodedFrame(byte[] bgra, int w, int h, int stride, VideoPixelFormatsEnum format)
    {
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, bgra, stride);
        bmp.Freeze();
        FrameReceived?.Invoke(bmp);
    }

    public void Dispose()
    {
        // Cancel wakes the capture thread, which disposes its screen capture as it exits. The
        // relay and the peer are not disposed here.
        _capture?.Cancel();
        _relay.PayloadReceived -= OnPayload;
        if (_peer is { } peer)
        {
            peer.PayloadReceived -= OnPayload;
            peer.VideoTrackReady -= OnVideoTrackReady;
            peer.Closed -= OnPeerClosed;
            peer.DecodedFrameReceived -= OnDecodedFrame;
        }
    }
}
