using System.IO;
using System.Text.Json;
using AIdesk.Shared;

namespace AIdesk;

/// <summary>What the app keeps between runs, as JSON in the user's application-data folder.</summary>
public sealed class Settings
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIdesk");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");
    public static string ThumbsDir { get; } = Path.Combine(Dir, "thumbs");

    public string HostPassword { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceKey { get; set; } = "";
    public bool ForceGdiCapture { get; set; }
    public List<RecentDeviceData> Recents { get; set; } = new();

    /// <summary>Defaults when the file is missing or unreadable.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}

public sealed class RecentDeviceData
{
    public string Id { get; set; } = "";
    public string Password { get; set; } = "";
    public long LastConnectedUtc { get; set; }   // Unix ms
    public string Thumb { get; set; } = "";      // file name in Settings.ThumbsDir
}

/// <summary>Where the relay is, from the environment.</summary>
public static class AppSettings
{
    public static string RelayUrl => Env("AIDESK_RELAY_URL") ?? Protocol.DefaultRelayUrl;
    public static string AccessToken => Env("AIDESK_ACCESS_TOKEN") ?? "";
    private static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
}
