/*
 * A bindable row for a remembered device. Its setters raise PropertyChanged only when the value
 * actually changes, and a new LastConnected also raises LastConnectedText. The two commands pass
 * this instance to the reconnect and remove callbacks given by the owner. LoadThumb turns a
 * thumbnail file into a frozen bitmap, or null on any failure.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIdesk.ViewModels;

/// <summary>A device this one connected to, shown on the home screen.</summary>
public sealed class RecentDevice : INotifyPropertyChanged
{
    private string _password;
    private DateTime _lastConnected;
    private string? _thumbFile;
    private BitmapSource? _thumb;
    private bool _isOnline;

    public RecentDevice(string id, string password, DateTime lastConnected, Action<RecentDevice> reconnect, Action<RecentDevice> remove)
    {
        Id = id;
        _password = password;
        _lastConnected = lastConnected;
        ReconnectCommand = new RelayCommand(() => reconnect(this));
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public string Id { get; }
    public ICommand ReconnectCommand { get; }
    public ICommand RemoveCommand { get; }
    public string Password { get => _password; set => Set(ref _password, value); }
    /// <summary>UTC.</summary>
    public DateTime LastConnected { get => _lastConnected; set { if (Set(ref _lastConnected, value)) Raise(nameof(LastConnectedText)); } }
    /// <summary>
    /// Converted from the stored UTC to local time on every read.
    /// </summary>
    public string LastConnectedText => _lastConnected.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
    public string? ThumbFile { get => _thumbFile; set => Set(ref _thumbFile, value); }
    public BitmapSource? Thumb { get => _thumb; set => Set(ref _thumb, value); }
    public bool IsOnline { get => _isOnline; set => Set(ref _isOnline, value); }

    /// <summary>Reads the whole file first, so it stays unlocked and a later save can overwrite it.</summary>
    public static BitmapSource? LoadThumb(string path)
    {
        try
        {
            // OnLoad decodes now, so the stream is not needed afterwards. Freeze lets the bitmap
            // be bound on the UI thread whatever thread loaded it.
            var bmp = BitmapFrame.Create(new MemoryStream(File.ReadAllBytes(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns whether the value changed, so a setter such as LastConnected can also raise its
    /// dependent property.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the default comparer, so an equal value, for example the same password string,
        // raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
