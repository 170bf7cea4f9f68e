using System.Security.Cryptography;
using System.Text;

namespace AIdesk;

/// <summary>Identity and password proof: the password never travels, only an HMAC of the host's nonce.</summary>
public static class Auth
{
    // بلا أحرف ملتبسة (0/O، 1/l/I) لتسهل قراءتها
    private const string PasswordChars = "abcdefghjkmnpqrstuvwxyz23456789";

    public static string NewPassword() => RandomNumberGenerator.GetString(PasswordChars, 6);
    public static string NewDeviceId() => RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public static string Response(string password, string? nonce) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(nonce ?? "")));

    public static bool Verify(string password, string nonce, string? resp) =>
        resp != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Response(password, nonce)), Encoding.UTF8.GetBytes(resp));
}
