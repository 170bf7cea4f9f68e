using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIdesk.Shared;

/// <summary>
/// Shared wire-protocol definitions used by the Host, Viewer and Relay.
///
/// Transport model (binary, zero-base64 hot path):
///   * Every RELAYED WebSocket message is binary: a 1-byte PayloadKind followed
///     by the payload bytes. Screen frames stay as raw JPEG (no base64). Control
///     events use a compact JSON body under its own kind.
///   * Signaling (hello/connect/accept/sdp/ice...) uses TEXT JSON messages,
///     all sharing the envelope { "t": "<type-name>", ... }.
/// </summary>
public static class Protocol
{
    public const string DefaultRelayUrl = "ws://localhost:8787/ws";
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>Single open signaling envelope. Unknown fields are ignored by forwarders.</summary>
public sealed class SignalMessage
{
    public string T { get; set; } = "";

    // hello / welcome
    public string? Id { get; set; }
    public string? Role { get; set; } // "host" | "viewer"

    // error / auth-fail
    public string? Code { get; set; }
    public string? Message { get; set; }

    // challenge / auth
    public string? Token { get; set; }
    public string? Nonce { get; set; }
    public string? Resp { get; set; }

    // resume / resumed (reconnect with room token)
    public string? Rt { get; set; }

    // connect
    public string? Dk { get; set; }

    public string[]? Ids { get; set; }

    // presence: live peer ids
    public string[]? Online { get; set; }

    // sdp / ice
    public string? Sdp { get; set; } // base64 of UTF8 SDP (kept minimal; JSON-escaping an SDP blob is wasteful)
    public string? Ice { get; set; } // base64 of UTF8 candidate JSON
}

/// <summary>Control event body (viewer -> host). Coordinates are normalized 0..1.</summary>
public sealed class ControlEvent
{
    public string A { get; set; } = ""; // action: "move" | "down" | "up" | "scroll" | "key"
    public double X { get; set; }
    public double Y { get; set; }
    public string? Button { get; set; } // left | right | middle | none
    public int Dx { get; set; }        // wheel deltas (browser-normalized)
    public int Dy { get; set; }
    public int Vk { get; set; }        // Windows virtual-key code (stable across browsers)
    public bool Down { get; set; }
}

public sealed class ChatMessage
{
    public string Text { get; set; } = "";
    public long Ts { get; set; }
}

public sealed class PermState
{
    public bool Mouse { get; set; }
    public bool Keyboard { get; set; }
}

/// <summary>Screen metadata (host -> viewer).</summary>
public sealed class ScreenMeta
{
    public int W { get; set; }
    public int H { get; set; }
}

/// <summary>Clipboard sync message (viewer -> host).</summary>
public sealed class ClipboardMessage
{
    public string Text { get; set; } = "";
}

/// <summary>Quality control message (viewer -> host).</summary>
public sealed class QualityMessage
{
    public bool Auto { get; set; }
    public int MaxWidth { get; set; }
}

public enum PayloadKind : byte
{
    Screen = 1,
    Control = 2,
    Chat = 3,
    Perm = 4,
    PermRequest = 5,
    Meta = 6,
    Clipboard = 7,
    Quality = 8,
}

/// <summary>Helpers for the 1-byte-kind binary framing.</summary>
public static class Payload
{
    public static byte[] Frame(PayloadKind kind, ReadOnlySpan<byte> body)
    {
        var b = new byte[1 + body.Length];
        b[0] = (byte)kind;
        body.CopyTo(b.AsSpan(1));
        return b;
    }

    public static byte[] Json<T>(PayloadKind kind, T value) =>
        Frame(kind, JsonSerializer.SerializeToUtf8Bytes(value, Protocol.Json));

    public static (PayloadKind Kind, ReadOnlyMemory<byte> Body) Read(byte[] data, int count) =>
        ((PayloadKind)data[0], new ReadOnlyMemory<byte>(data, 1, count - 1));

    public static T? ReadJson<T>(ReadOnlyMemory<byte> body) =>
        JsonSerializer.Deserialize<T>(body.Span, Protocol.Json);

    public static string ReadText(ReadOnlyMemory<byte> body) =>
        System.Text.Encoding.UTF8.GetString(body.Span);
}

/// <summary>Signaling message type names (the "t" field).</summary>
public static class Signal
{
    public const string Hello = "hello";        // C->S
    public const string Connect = "connect";    // V->S  { dk? }
    public const string Accept = "accept";      // H->S
    public const string Decline = "decline";    // H->S
    public const string Bye = "bye";            // both -> S -> other
    public const string Challenge = "challenge"; // S->H/V  { nonce, rt }
    public const string Auth = "auth";          // H/V->S { token, rt?, resp }
    public const string AuthFail = "auth-fail";
    public const string Sdp = "sdp";            // both
    public const string Ice = "ice";            // both
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Resume = "resume";      // both (reconnect)
    public const string Resumed = "resumed";    // S->C
    public const string PeerDropped = "peer-dropped";
    public const string Probe = "probe";
    public const string Presence = "presence";  // S->C  { online[] }
    public const string Welcome = "welcome";    // S->C
    public const string Connecting = "connecting"; // S->V
    public const string Incoming = "incoming";  // S->H
    public const string SessionStart = "session-start"; // S->both
    public const string Declined = "declined";  // S->V
    public const string PeerLeft = "peer-left"; // S->both
    public const string Error = "error";        // S->C { code, message }
}
