/*
 * Runs two WebRtcPeer instances in one process, each handing its signals straight to the other's
 * HandleSignalAsync. The test goes through channel opening, a control payload one way and a screen
 * payload the other, a raw video frame before and after an encoder reset, and shutdown.
 */
using System.Threading.Channels;
using AIdesk.Net;
using AIdesk.Shared;

namespace AIdesk.Tests;

public sealed class PeerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task Two_peers_open_both_channels_carry_payloads_and_video_then_close()
    {
        // The guest's lambda reads host when a signal is sent, not when the lambda is built, so
        // host may be assigned on the next line; null! only silences the nullable warning until
        // then.
        WebRtcPeer host = null!;
        using var guest = new WebRtcPeer(false, m => host.HandleSignalAsync(m));
        host = new WebRtcPeer(true, m => guest.HandleSignalAsync(m));
        // TrySetResult is used in the handlers so that an event raised more than once does not
        // throw.
        TaskCompletionSource hostOpen = new(), guestOpen = new(), hostVideo = new(), guestVideo = new(), guestClosed = new();
        // Unbounded channels queue what the callbacks deliver, so the test can await each item in
        // order.
        var frames = Channel.CreateUnbounded<(byte[] Px, int W, int H)>();
        var atHost = Channel.CreateUnbounded<byte[]>();
        var atGuest = Channel.CreateUnbounded<byte[]>();
        host.ChannelsOpen += () => hostOpen.TrySetResult();
        guest.ChannelsOpen += () => guestOpen.TrySetResult();
        host.VideoTrackReady += () => hostVideo.TrySetResult();
        guest.VideoTrackReady += () => guestVideo.TrySetResult();
        guest.Closed += () => guestClosed.TrySetResult();
        host.PayloadReceived += p => atHost.Writer.TryWrite(p);
        guest.PayloadReceived += p => atGuest.Writer.TryWrite(p);
        guest.DecodedFrameReceived += (px, w, h, stride, _) => frames.Writer.TryWrite((px, w, h));

        guest.Start();   // as in the app, the guest's peer exists before the host's offer reaches it
        host.Start();
        await Task.WhenAll(hostOpen.Task, guestOpen.Task, hostVideo.Task, guestVideo.Task).WaitAsync(Wait);
        Assert.True(host.IsReady && guest.IsReady);

        var control = Payload.Json(PayloadKind.Control, new ControlEvent { A = "move", X = 0.25, Y = 0.75 });
        guest.SendControl(control);
        Assert.Equal(control, await atHost.Reader.ReadAsync().AsTask().WaitAsync(Wait));
        var screen = Payload.Frame(PayloadKind.Screen, new byte[] { 0xFF, 0xD8, 1, 2, 3 });
        host.SendFrame(screen);
        Assert.Equal(screen, await atGuest.Reader.ReadAsync().AsTask().WaitAsync(Wait));

        // This is 48 bytes, 4 wide × 3 high × 4 bytes per pixel, with values 0 to 47, so a
        // dropped, shifted or reordered byte fails the comparison.
        var bgra = Enumerable.Range(0, 4 * 3 * 4).Select(i => (byte)i).ToArray();   // 4×3 BGRA
        host.SendRawFrame(bgra, 4, 3);
        var (px, w, h) = await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal((4, 3), (w, h));
        Assert.Equal(bgra, px);
        guest.ResetEncoder();   // a rebuilt encoder still hands on the remote video
        host.SendRawFrame(bgra, 4, 3);
        Assert.Equal(bgra, (await frames.Reader.ReadAsync().AsTask().WaitAsync(Wait)).Px);

        host.Dispose();
        // Disposing the host must close the connection far enough that the guest raises Closed
        // within five seconds.
        await guestClosed.Task.WaitAsync(Wait);
        Assert.False(guest.IsReady);
    }
}
