/*
 * Checks that a challenge response verifies only with the same password and nonce, and that
 * payload framing carries a kind and a JSON or text body through unchanged.
 */
using AIdesk.Shared;

namespace AIdesk.Tests;

public sealed class AuthAndPayloadTests
{
    [Fact]
    public void Auth_accepts_the_right_password_only()
    {
        var password = Auth.NewPassword();
        var nonce = Auth.NewNonce();
        var resp = Auth.Response(password, nonce);
        Assert.True(Auth.Verify(password, nonce, resp));
        Assert.False(Auth.Verify(password + "x", nonce, resp));
        Assert.False(Auth.Verify(password, Auth.NewNonce(), resp));   // a replayed answer to another nonce
        Assert.False(Auth.Verify(password, nonce, null));
        // The pattern allows exactly nine digits with no leading zero.
        Assert.Matches("^[1-9][0-9]{8}$", Auth.NewDeviceId());
    }

    [Fact]
    public void Payload_framing_round_trips()
    {
        var data = Payload.Json(PayloadKind.Chat, new ChatMessage { Text = "مرحبا", Ts = 42 });
        var (kind, body) = Payload.Read(data, data.Length);
        Assert.Equal(PayloadKind.Chat, kind);
        var chat = Payload.ReadJson<ChatMessage>(body)!;
        Assert.Equal(("مرحبا", 42L), (chat.Text, chat.Ts));

        // Frame takes raw UTF-8 bytes, and ReadText must decode them back to the same non-Latin
        // string.
        var text = Payload.Frame(PayloadKind.Clipboard, "نص"u8);
        Assert.Equal("نص", Payload.ReadText(Payload.Read(text, text.Length).Body));
    }
}
