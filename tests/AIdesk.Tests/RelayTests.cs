/*
 * Runs the relay server in-process and drives RelayClient instances against it over WebSocket.
 * Each Device says hello and waits for its welcome before the test goes on, then queues every
 * signal and payload so the test can await them in order, five seconds at most each. The tests
 * cover pairing from connect through challenge, auth, accept, payload relay and bye, refusal of an
 * offline ID, presence probing, resuming a dropped session with its Rt value, and the fault raised
 * when a second hello with the same ID replaces a connection.
 */
using System.Threading.Channels;
using AIdesk.Net;
using AIdesk.Relay;
using AIdesk.Shared;
using Microsoft.AspNetCore.Builder;

namespace AIdesk.Tests;

/// <summary>RelayClient against the relay stand-in, started in-process on a free loopback port.</summary>
public sealed class RelayTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port, and _app.Urls holds the bound address once
        // StartAsync has finished.
        _app = RelayServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        _url = _app.Urls.First().Replace("http://", "ws://") + "/ws";
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>A RelayClient with what it receives queued.</summary>
    private sealed class Device(string id, string key) : IDisposable
    {
        public readonly RelayClient Relay = new();
        public readonly string Id = id, Key = key;
        private readonly Channel<SignalMessage> _signals = Channel.CreateUnbounded<SignalMessage>();
        private readonly Channel<byte[]> _payloads = Channel.CreateUnbounded<byte[]>();

        public Device() : this(Auth.NewDeviceId(), Auth.NewKey()) { }

        public async Task<Device> Hello(string url)
        {
            // The handlers are attached before ConnectAsync, so nothing that arrives right after
            // the connection is made is lost.
            Relay.SignalReceived += m => _signals.Writer.TryWrite(m);
            Relay.PayloadReceived += p => _payloads.Writer.TryWrite(p);
            await Relay.ConnectAsync(url);
            await Send(new() { T = Signal.Hello, Id = Id, Dk = Key });
            Assert.Equal(Id, (await Next(Signal.Welcome)).Id);
            return this;
        }

        public Task Send(SignalMessage m) => Relay.SendSignalAsync(m);

        public async Task<SignalMessage> Next(string t)
        {
            // Each call takes the very next signal and asserts its type, so an unexpected signal
            // in between fails the test.
            var m = await _signals.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(t, m.T);
            return m;
        }

        public Task<byte[]> NextPayload() => _payloads.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

        public void Dispose() => Relay.Dispose();
    }

    [Fact]
    public async Task Pairing_flow_from_connect_to_bye()
    {
        using var host = await new Device().Hello(_url);
        using var guest = await new Device().Hello(_url);

        await guest.Send(new() { T = Signal.Connect, Id = host.Id });
        await guest.Next(Signal.Connecting);
        Assert.Equal(guest.Id, (await host.Next(Signal.Incoming)).Id);

        var nonce = Auth.NewNonce();
        await host.Send(new() { T = Signal.Challenge, Nonce = nonce });
        var challenge = await guest.Next(Signal.Challenge);
        // The host checks the answer against its own nonce, so this passes only if the relay
        // handed the nonce on unchanged.
        await guest.Send(new() { T = Signal.Auth, Resp = Auth.Response("abc234", challenge.Nonce) });
        Assert.True(Auth.Verify("abc234", nonce, (await host.Next(Signal.Auth)).Resp));

        await host.Send(new() { T = Signal.Accept });
        var h = await host.Next(Signal.SessionStart);
        var g = await guest.Next(Signal.SessionStart);
        Assert.Equal(("host", "viewer"), (h.Role, g.Role));
        // Both sides get the same Rt, which a dropped side later sends to resume the session.
        Assert.Equal(h.Rt, g.Rt);

        // A screen payload larger than one receive buffer, and a control event back.
        var screen = Payload.Frame(PayloadKind.Screen, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        await host.Relay.SendPayloadAsync(screen);
        // The byte values cycle through 0 to 255, so a lost or reordered piece makes the arrays
        // differ.
        Assert.Equal(screen, await guest.NextPayload());
        await guest.Relay.SendPayloadAsync(Payload.Json(PayloadKind.Control, new ControlEvent { A = "key", Vk = 65, Down = true }));
        var p = await host.NextPayload();
        var (kind, body) = Payload.Read(p, p.Length);
        Assert.Equal(PayloadKind.Control, kind);
        Assert.Equal(65, Payload.ReadJson<ControlEvent>(body)!.Vk);

        await guest.Send(new() { T = Signal.Bye });
        await host.Next(Signal.PeerLeft);
    }

    [Fact]
    public async Task Connect_to_an_offline_id_is_refused()
    {
        using var guest = await new Device().Hello(_url);
        await guest.Send(new() { T = Signal.Connect, Id = Auth.NewDeviceId() });
        // Only a non-empty message is required, not any particular wording.
        Assert.False(string.IsNullOrEmpty((await guest.Next(Signal.Error)).Message));
    }

    [Fact]
    public async Task Probe_answers_with_the_ids_online()
    {
        using var a = await new Device().Hello(_url);
        using var b = await new Device().Hello(_url);
        var gone = Auth.NewDeviceId();
        await a.Send(new() { T = Signal.Probe, Ids = [b.Id, gone] });
        // The freshly made ID has never said hello, so only b's ID may come back.
        Assert.Equal([b.Id], (await a.Next(Signal.Presence)).Online!);
    }

    [Fact]
    public async Task Dropped_side_resumes_the_session_with_its_rt()
    {
        using var host = await new Device().Hello(_url);
        // The guest has no using because the test disposes it partway through.
        var guest = await new Device().Hello(_url);
        await guest.Send(new() { T = Signal.Connect, Id = host.Id });
        await host.Next(Signal.Incoming);
        await host.Send(new() { T = Signal.Accept });
        var rt = (await host.Next(Signal.SessionStart)).Rt;
        var faulted = 0;
        guest.Relay.Faulted += _ => faulted++;

        guest.Dispose();
        await host.Next(Signal.PeerDropped);
        Assert.Equal(0, faulted);   // a disposed client does not report a fault

        // A new client with the same Id and Key plays the dropped side coming back.
        using var back = await new Device(guest.Id, guest.Key).Hello(_url);
        await back.Send(new() { T = Signal.Resume, Rt = rt });
        await back.Next(Signal.Resumed);
        await host.Next(Signal.Resumed);
        await host.Relay.SendPayloadAsync(Payload.Json(PayloadKind.Perm, new PermState { Mouse = true }));
        // A payload's first byte is its kind.
        Assert.Equal(PayloadKind.Perm, (PayloadKind)(await back.NextPayload())[0]);

        // An Rt the relay does not know ends in PeerLeft rather than Resumed.
        await back.Send(new() { T = Signal.Resume, Rt = "unknown" });
        await back.Next(Signal.PeerLeft);
    }

    [Fact]
    public async Task Client_reports_a_fault_when_the_relay_drops_it()
    {
        using var first = await new Device().Hello(_url);
        var faulted = new TaskCompletionSource<string>();
        first.Relay.Faulted += r => faulted.TrySetResult(r);

        // The same device saying hello again replaces, and so drops, the first connection.
        using var again = await new Device(first.Id, first.Key).Hello(_url);
        // The test passes only if Faulted fires within five seconds; the reason string is not
        // checked.
        await faulted.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
