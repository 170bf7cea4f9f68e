/*
 * Connects the device to a relay, registers its identity, and runs signaling messages through a
 * challenge–response password check before a remote session starts. Relay events come in through
 * Ui, which runs them on the WPF dispatcher. OnSignal switches on the message type and moves
 * AppState between "home" and "session". EnterSession builds a SessionController and a WebRtcPeer
 * that both signal through the same relay, and LeaveSession disposes both and resets the session
 * fields. A recent-devices list is mirrored into Settings, and on the home screen a 5-second timer
 * probes which of those devices are online. A relay fault starts a backoff reconnect, which sends
 * the resume token if a session was active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIdesk.Net;
using AIdesk.Session;
using AIdesk.Shared;

namespace AIdesk.ViewModels;

/// <summary>نموذج شاشة التطبيق الرئيسية.</summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// One relay connection carries all signaling. The SessionController gets it directly, and the
    /// WebRtcPeer sends through it by callback.
    /// </summary>
    private readonly RelayClient _relay = new();
    /// <summary>
    /// Non-null only between EnterSession and LeaveSession. The chat, clipboard and guest-input
    /// paths test it so that they act only during a session.
    /// </summary>
    private SessionController? _session;
    /// <summary>
    /// Created with the session. OnSignal routes "sdp" and "ice" messages to it, so outside a
    /// session those messages are dropped.
    /// </summary>
    private WebRtcPeer? _p2p;          // مسار مباشر لقناة التحكم عند النجاح
    private readonly Settings _settings = Settings.Load();
    /// <summary>
    /// Written when "incoming" arrives and read when the guest's "auth" reply arrives. A newer
    /// "incoming" replaces it before the earlier reply is checked.
    /// </summary>
    private string _challengeNonce = "";

    private string _connectionMode = "";
    // ---------- الحالة ----------
    private string _appState = "home"; // home | session
    private string _selfId = "";
    private string _connectionStatus = "يتصل بالخادم…";
    private string _joinId = "";
    private string _joinPassword = "";
    // حضور المفضلة — يُجلب كل 5 ث
    private readonly DispatcherTimer _presenceTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    public string ConnectionMode { get => _connectionMode; set { if (_connectionMode != value) { _connectionMode = value; Raise(nameof(ConnectionMode)); } } }

    /// <summary>
    /// The peer id and password are captured by Connect, so later edits to JoinId don't change
    /// which device is recorded. The flag stops PushPerms from echoing permission values that the
    /// code sets itself.
    /// </summary>
    private string _sessionPeerId = ""; private string _sessionPeerPassword = ""; private bool _applyingRemotePerms;
    private string _homeError = "";
    private string _incomingFromId = "";

    // ---------- الجلسة ----------
    private bool _isIncoming;
    private bool _isHost;
    private bool _isGuest;
    private string _roleText = "";
    private string _peerIdDisplay = "";
    public string[] QualityOptions { get; } = { "عالية", "متوسطة", "منخفضة" };
    private string _selectedQuality = "عالية";
    /// <summary>
    /// _rt is the resume token from "session-start". _resuming is decided when a reconnect begins.
    /// _reconnectRunning keeps StartReconnect to a single loop.
    /// </summary>
    private string? _rt; private bool _resuming; private bool _reconnectRunning; private string _linkStatus = "";
    /// <summary>
    /// PushQuality runs only when the value really changes, because Set returns false for an equal
    /// string.
    /// </summary>
    public string SelectedQuality { get => _selectedQuality; set { if (Set(ref _selectedQuality, value)) PushQuality(); } }
    public ICommand SetQualityCommand { get; }
    /// <summary>إعداد عام: إجبار الالتقاط عبر GDI.</summary>
    public bool CompatCapture
    {
        get => _settings.ForceGdiCapture;
        // The setting is saved at once, but it reaches only sessions created later, because
        // EnterSession copies it into each new SessionController.
        set { if (_settings.ForceGdiCapture != value) { _settings.ForceGdiCapture = value; _settings.Save(); Raise(nameof(CompatCapture)); } }
    }
    private BitmapSource? _lastFrame;  // لحفظ مصغرة الجهاز عند الانتهاء
    /// <summary>
    /// Only a guest sends this. The second QualityOptions entry maps to 1536 and the third to 1024;
    /// any other value, including the first, sends 0.
    /// </summary>
    private void PushQuality() { if (_session == null || !IsGuest) return; int maxWidth = _selectedQuality == "متوسطة" ? 1536 : (_selectedQuality == "منخفضة" ? 1024 : 0); _session.SendQuality(false, maxWidth); }
    private BitmapSource? _remoteFrame;              // snapshot الصورة البعيدة
    private bool _permMouse;
    private bool _permKeyboard;
    private bool _controlRequested;
    private bool _isLinkDegraded;                    // انقطاع مؤقت للرابط

    public ObservableCollection<ChatLine> Chat { get; } = new();
    public ObservableCollection<RecentDevice> Recents { get; } = new();
    /// <summary>
    /// Computed from the collection. The constructor raises its change notice on every
    /// CollectionChanged.
    /// </summary>
    public bool HasRecents => Recents.Count > 0;
    private string _chatDraft = "";

    // ---------- الأوامر ----------
    public ICommand ConnectCommand { get; }
    public ICommand AcceptCommand { get; }
    public ICommand DeclineCommand { get; }
    public ICommand EndSessionCommand { get; }
    public ICommand SendChatCommand { get; }
    public ICommand RequestControlCommand { get; }
    public ICommand RegeneratePasswordCommand { get; }
    public ICommand PushClipboardCommand { get; }

    /// <summary>
    /// Verify reads HostPassword, so the new password applies to the next incoming "auth" check.
    /// </summary>
    private void RegeneratePassword() { _settings.HostPassword = Auth.NewPassword(); _settings.Save(); Raise(nameof(HostPassword)); }

    private void PushClipboard()
    {
        if (_session == null) return;
        string text = "";
        // A Clipboard exception is swallowed and the text stays empty, so the user sees the "no
        // text" system line instead.
        try { if (System.Windows.Clipboard.ContainsText()) text = System.Windows.Clipboard.GetText(); } catch { }
        if (string.IsNullOrEmpty(text)) { AddSystem("لا يوجد نص في الحافظة."); return; }
        _session.SendClipboard(text);
        AddSystem("أرسلت الحافظة للطرف الآخر.");
    }

    public MainViewModel()
    {
        // The host password is created on first run. The key is created only together with a new
        // DeviceId, so a stored id keeps its stored key. Settings are saved either way.
        if (string.IsNullOrWhiteSpace(_settings.HostPassword))
        {
            _settings.HostPassword = Auth.NewPassword();
        }
        if (string.IsNullOrWhiteSpace(_settings.DeviceId))
        {
            _settings.DeviceId = Auth.NewDeviceId();
            _settings.DeviceKey = Auth.NewKey();
        }
        _settings.Save();

        // CanExecute mirrors Connect's own checks and adds readiness and home state. For example,
        // "123 456-789" reduces to 9 digits and passes.
        ConnectCommand = new RelayCommand(Connect,
            () => IsReady && DigitsOnly(JoinId).Length == 9 && JoinPassword.Length > 0 && AppState == "home");
        AcceptCommand = new RelayCommand(Accept);
        DeclineCommand = new RelayCommand(Decline);
        EndSessionCommand = new RelayCommand(EndSession);
        SendChatCommand = new RelayCommand(SendChat, () => !string.IsNullOrWhiteSpace(ChatDraft) && _session != null);
        RequestControlCommand = new RelayCommand(() => _session?.RequestControl());
        RegeneratePasswordCommand = new RelayCommand(RegeneratePassword);
        PushClipboardCommand = new RelayCommand(PushClipboard, () => _session != null);
        SetQualityCommand = new RelayCommand(p => { if (p is string s) SelectedQuality = s; });

        // The handlers are attached before InitAsync opens the connection, so the first Connected
        // and welcome events reach them.
        _relay.Connected += OnConnected;
        _relay.SignalReceived += OnSignal;
        _relay.Faulted += OnFaulted;
        LoadRecents();
        // Subscribed after LoadRecents, so the initial adds don't each raise HasRecents.
        Recents.CollectionChanged += (_, _) => Raise(nameof(HasRecents));
        _presenceTimer.Tick += (_, _) => ProbePresence();
        _presenceTimer.Start();
        // Fire-and-forget. InitAsync catches its own exceptions.
        _ = InitAsync();
    }

    private void LoadRecents()
    {
        // Newest first. LastConnectedUtc is stored as Unix milliseconds and converted back to a
        // UTC DateTime.
        foreach (var d in _settings.Recents.OrderByDescending(x => x.LastConnectedUtc))
        {
            var item = new RecentDevice(d.Id, d.Password, DateTimeOffset.FromUnixTimeMilliseconds(d.LastConnectedUtc).UtcDateTime, Reconnect, RemoveRecent);
            item.ThumbFile = d.Thumb;
            // The thumbnail name is stored relative to Settings.ThumbsDir.
            if (!string.IsNullOrEmpty(d.Thumb)) item.Thumb = RecentDevice.LoadThumb(System.IO.Path.Combine(Settings.ThumbsDir, d.Thumb));
            Recents.Add(item);
        }
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        // On failure this only writes the status text; this method starts no retry of its own.
        try { await _relay.ConnectAsync(AppSettings.RelayUrl); }   // ينتظر welcome بالمعرّف
        catch (Exception ex) { Ui(() => ConnectionStatus = "تعذّر الاتصال بالخادم: " + ex.Message); }
    }

    // ---------- خصائص ----------
    public string AppState { get => _appState; set => Set(ref _appState, value); }
    public string SelfId
    {
        get => _selfId;
        // SelfIdDisplay is derived from _selfId, so it is raised on every set, even when Set found
        // the value unchanged.
        set { Set(ref _selfId, value); Raise(nameof(SelfIdDisplay)); }
    }
    /// <summary>
    /// Group turns "123456789" into "123 456 789" and leaves an id of any other length as it is.
    /// </summary>
    public string SelfIdDisplay => Group(_selfId);
    public bool IsReady { get => _isReady; set => Set(ref _isReady, value); }
    private bool _isReady;
    public string ConnectionStatus { get => _connectionStatus; set => Set(ref _connectionStatus, value); }
    public string JoinId { get => _joinId; set => Set(ref _joinId, value); }
    public string JoinPassword { get => _joinPassword; set => Set(ref _joinPassword, value); }
    /// <summary>
    /// Read straight from settings. RegeneratePassword raises the change itself, since there is no
    /// setter.
    /// </summary>
    public string HostPassword => _settings.HostPassword;
    public string HomeError { get => _homeError; set => Set(ref _homeError, value); }

    public bool IsIncoming { get => _isIncoming; set => Set(ref _isIncoming, value); }
    public string IncomingFromId { get => _incomingFromId; set { Set(ref _incomingFromId, value); Raise(nameof(IncomingFromDisplay)); } }
    public string IncomingFromDisplay => Group(_incomingFromId);
    public bool IsHost { get => _isHost; set => Set(ref _isHost, value); }
    public bool IsGuest { get => _isGuest; set => Set(ref _isGuest, value); }
    public string RoleText { get => _roleText; set => Set(ref _roleText, value); }
    public string PeerIdDisplay { get => _peerIdDisplay; set => Set(ref _peerIdDisplay, value); }

    public BitmapSource? RemoteFrame { get => _remoteFrame; set => Set(ref _remoteFrame, value); }

    public bool PermMouse
    {
        get => _permMouse;
        // Permissions are pushed only on a real change, but the state text is raised on every set.
        set { if (Set(ref _permMouse, value)) PushPerms(); Raise(nameof(MouseStateText)); }
    }

    public bool PermKeyboard
    {
        get => _permKeyboard;
        set { if (Set(ref _permKeyboard, value)) PushPerms(); Raise(nameof(KeyboardStateText)); }
    }

    public string MouseStateText => PermMouse ? "مسموح" : "موقوف";
    public string KeyboardStateText => PermKeyboard ? "مسموح" : "موقوف";

    public bool ControlRequested { get => _controlRequested; set => Set(ref _controlRequested, value); }

    public bool IsLinkDegraded { get => _isLinkDegraded; set => Set(ref _isLinkDegraded, value); }
    public string LinkStatus { get => _linkStatus; set => Set(ref _linkStatus, value); }

    public string ChatDraft { get => _chatDraft; set => Set(ref _chatDraft, value); }

    // ---------- جلب الحضور ----------
    private void ProbePresence()
    {
        // المفضلة = المحفوظة كلها
        if (!IsReady || AppState != "home" || Recents.Count == 0) return;
        // Every saved id is sent. The relay's answer comes back as a "presence" message.
        var ids = Recents.Select(r => r.Id).ToArray();
        _ = _relay.SendSignalAsync(new SignalMessage { T = "probe", Ids = ids });
    }

    private void Reconnect(RecentDevice d)
    {
        // Fills the join fields and goes through Connect, so the same 9-digit and password checks
        // apply.
        if (AppState != "home") return;
        JoinId = d.Id; JoinPassword = d.Password; HomeError = "";
        Connect();
    }
    private void RemoveRecent(RecentDevice d)
    {
        Recents.Remove(d);
        // Removes every saved entry with this id, not just the first.
        _settings.Recents.RemoveAll(x => x.Id == d.Id);   // كل الإدخالات بذلك المعرّف
        _settings.Save();
        // Deleting the thumbnail file is best effort; a failure leaves the file on disk.
        if (!string.IsNullOrEmpty(d.ThumbFile)) try { System.IO.File.Delete(System.IO.Path.Combine(Settings.ThumbsDir, d.ThumbFile)); } catch { }
    }
    private void UpsertRecent(string id, string password)
    {
        var now = DateTime.UtcNow;
        // Matched by id. A known device gets its password and time updated and moves to the front,
        // so the newest stays first, as LoadRecents orders it.
        var existing = Recents.FirstOrDefault(x => x.Id == id);
        if (existing == null)
        {
            existing = new RecentDevice(id, password, now, Reconnect, RemoveRecent);
            Recents.Insert(0, existing);
        }
        else
        {
            existing.Password = password;     // تحديث كلمة المرور إن تغيّرت
            existing.LastConnected = now;     // يقدّمه بالترتيب
            if (Recents.IndexOf(existing) > 0) { Recents.Remove(existing); Recents.Insert(0, existing); }
        }
        PersistRecents();
        // When called from EnterSession, AppState is already "session", so this probe returns
        // without sending anything.
        ProbePresence();   // يُحدّث الحضور فور الحفظ
    }

    /// <summary>يحفظ آخر إطار مصغّراً لشارة الجهاز.</summary>
    private void SaveThumb(string id, BitmapSource frame)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Settings.ThumbsDir);
            // The file is named after the device id, so each saved thumbnail overwrites that
            // device's previous one.
            string fn = id + ".jpg";
            string path = System.IO.Path.Combine(Settings.ThumbsDir, fn);
            // The width is capped at 400 px. A 1920-px frame gives 400/1920 ≈ 0.208, and a 300-px
            // frame gives min(1, 1.33) = 1, left unscaled. Max(1, …) guards against zero width.
            var scale = Math.Min(1.0, 400.0 / Math.Max(1, frame.PixelWidth));
            BitmapSource small = scale < 1 ? new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale)) : frame;
            var enc = new JpegBitmapEncoder { QualityLevel = 70 };
            enc.Frames.Add(BitmapFrame.Create(small));
            using (var fs = System.IO.File.Create(path)) enc.Save(fs);
            var item = Recents.FirstOrDefault(x => x.Id == id);
            // The entry is updated and saved only if the device is still in Recents.
            if (item != null) { item.ThumbFile = fn; item.Thumb = RecentDevice.LoadThumb(path); PersistRecents(); }
        }
        catch { }
    }
    private void PersistRecents()
    {
        // Rebuilds the whole saved list from the in-memory collection, so its order becomes the
        // persisted order.
        _settings.Recents = Recents.Select(r => new RecentDeviceData
        {
            Id = r.Id,
            Password = r.Password,
            LastConnectedUtc = new DateTimeOffset(r.LastConnected, TimeSpan.Zero).ToUnixTimeMilliseconds(),
            Thumb = r.ThumbFile ?? "",
        }).ToList();
        _settings.Save();
    }

    // ---------- العميل ----------
    public void GuestMove(double nx, double ny)
    {
        // A guest's mouse input is forwarded only while the host-granted mouse permission,
        // delivered through PermissionsChanged, is on.
        if (!IsGuest || !PermMouse) return;
        _session?.SendControl(new ControlEvent { A = "move", X = nx, Y = ny });
    }

    public void GuestButton(string button, bool down, double nx, double ny)
    {
        if (!IsGuest || !PermMouse) return;
        _session?.SendControl(new ControlEvent { A = down ? "down" : "up", Button = button, X = nx, Y = ny });
    }

    public void GuestScroll(int dx, int dy)
    {
        if (!IsGuest || !PermMouse) return;
        _session?.SendControl(new ControlEvent { A = "scroll", Dx = dx, Dy = dy });
    }

    public void GuestKey(int vk, bool down)
    {
        // Key events are gated on the separate keyboard permission.
        if (!IsGuest || !PermKeyboard) return;
        _session?.SendControl(new ControlEvent { A = "key", Vk = vk, Down = down });
    }

    // ---------- الهوية والتسجيل ----------
    private void OnConnected()
    {
        Ui(() =>
        {
            ConnectionStatus = "متصل، يطلب معرّف…";
            // Sends the access token and the stored device id and key. The reply "welcome" carries
            // the id shown as SelfId.
            _ = _relay.SendSignalAsync(new SignalMessage { T = "hello", Token = AppSettings.AccessToken, Id = _settings.DeviceId, Dk = _settings.DeviceKey });
        });
    }

    private void OnFaulted(string reason) => Ui(() =>
    {
        // Clearing IsReady disables ConnectCommand and stops presence probes until the next
        // welcome.
        IsReady = false;
        if (AppState == "session") { IsLinkDegraded = true; LinkStatus = "انقطع الاتصال — يعيد المحاولة…"; }
        else ConnectionStatus = "غير متصل — يعيد المحاولة…";
        // Repeated faults while a loop is running return at once because of _reconnectRunning.
        StartReconnect();
    });

    private async void StartReconnect()
    {
        if (_reconnectRunning) return;
        _reconnectRunning = true;
        // Resume is chosen only if the fault came during a session that received a token.
        _resuming = AppState == "session" && _rt != null;
        // Backoff trace: wait 1000 ms before the first try, then 2000, 4000, and after that 5000
        // each time.
        int delay = 1000;
        while (true)
        {
            // The loop ends once ConnectAsync returns. The resume itself is sent from the welcome
            // handler.
            try { await System.Threading.Tasks.Task.Delay(delay); await _relay.ConnectAsync(AppSettings.RelayUrl); break; }   // welcome→resume عند الرد
            catch { delay = Math.Min(delay * 2, 5000); }
        }
        _reconnectRunning = false;
    }
    // ---------- معالجة الإشارات ----------
    private void OnSignal(SignalMessage msg)
    {
        Ui(() =>
        {
            switch (msg.T)
            {
                case "welcome":
                    SelfId = msg.Id ?? "";
                    IsReady = true;
                    if (_resuming && _rt != null)
                    {
                        // استئناف الجلسة بعد انقطاع قصير
                        _ = _relay.SendSignalAsync(new SignalMessage { T = "resume", Rt = _rt });
                    }
                    else { ConnectionStatus = "جاهز"; IsLinkDegraded = false; }
                    ProbePresence();
                    break;
                case "presence":
                    // A missing Online list is treated as empty, which marks every recent device
                    // offline.
                    var onl = new HashSet<string>(msg.Online ?? Array.Empty<string>());
                    foreach (var r in Recents) r.IsOnline = onl.Contains(r.Id);
                    break;
                case "connecting":
                    HomeError = "";
                    ConnectionStatus = "بانتظار قبول الطرف الآخر…";
                    break;
                case "incoming":
                    IncomingFromId = msg.Id ?? "";
                    // Host side: each incoming request gets a fresh nonce, which the guest must
                    // answer using the device password.
                    _challengeNonce = Auth.NewNonce();
                    _ = _relay.SendSignalAsync(new SignalMessage { T = "challenge", Nonce = _challengeNonce });
                    break;
                case "challenge":  // الضيف: أثبت أنك تعرف كلمة مرور الجهاز
                    // Guest side: the reply carries only Auth.Response, computed from JoinPassword
                    // and the host's nonce.
                    _ = _relay.SendSignalAsync(new SignalMessage { T = "auth", Resp = Auth.Response(JoinPassword, msg.Nonce) });
                    break;
                case "auth":       // المضيف: تحقّق قبل العرض
                    // The accept prompt shows only after a verified response. Otherwise the guest
                    // gets "auth-fail", which shows an error and sends "bye".
                    if (Auth.Verify(HostPassword, _challengeNonce, msg.Resp))
                    {
                        IsIncoming = true;
                    }
                    else
                    {
                        _ = _relay.SendSignalAsync(new SignalMessage { T = "auth-fail" });
                    }
                    break;
                case "auth-fail":
                    HomeError = "كلمة مرور الجهاز غير صحيحة.";
                    ConnectionStatus = "جاهز";
                    _ = _relay.SendSignalAsync(new SignalMessage { T = "bye" });
                    break;
                case "session-start":
                    // Kept so that a later reconnect can send "resume".
                    _rt = msg.Rt;
                    EnterSession(msg.Role == "host" ? Role.Host : Role.Guest);
                    break;
                case "sdp": case "ice":
                    // The returned task is not awaited. With no peer, the message is ignored.
                    _p2p?.HandleSignalAsync(msg);   // إشارات المسار المباشر
                    break;
                case "resumed":  // أعاد الطرف الآخر ربط الجلسة: جدّد الحالة
                    _resuming = false;
                    IsLinkDegraded = false; LinkStatus = "";
                    ConnectionStatus = "جاهز";
                    // Re-syncs state after a resume, just as when the direct channels open: the
                    // host re-sends permissions and the guest re-sends quality.
                    if (IsHost) _session?.ResyncPermissions(); else PushQuality();
                    break;
                case "peer-dropped":
                    IsLinkDegraded = true;
                    LinkStatus = "الطرف الآخر انقطع — بانتظار عودته…";
                    break;
                case "declined":
                    ConnectionStatus = "جاهز";
                    HomeError = "تم رفض الاتصال من الطرف الآخر.";
                    break;
                case "peer-left":
                    LeaveSession("انتهت الجلسة — غادر الطرف الآخر.");
                    break;
                case "error":
                    HomeError = msg.Message ?? "حدث خطأ.";
                    ConnectionStatus = "جاهز";
                    break;
            }
        });
    }

    private void Connect()
    {
        HomeError = "";
        var id = DigitsOnly(JoinId);
        // Example: "12345" reduces to 5 digits and stops here with an error, and nothing is sent.
        if (id.Length != 9) { HomeError = "المعرّف لازم يكون 9 أرقام."; return; }
        if (JoinPassword.Trim().Length == 0) { HomeError = "أدخل كلمة مرور الجهاز."; return; }
        _sessionPeerId = id;
        _sessionPeerPassword = JoinPassword;
        _ = _relay.SendSignalAsync(new SignalMessage { T = "connect", Id = id });
        PeerIdDisplay = Group(id);
        ConnectionStatus = "جارٍ التحقّق…";
    }

    private void Accept()
    {
        IsIncoming = false;
        // Copied now, for the session view. The session itself starts only when the relay sends
        // "session-start".
        PeerIdDisplay = IncomingFromDisplay;
        _ = _relay.SendSignalAsync(new SignalMessage { T = "accept" });
    }

    private void Decline()
    {
        IsIncoming = false;
        _ = _relay.SendSignalAsync(new SignalMessage { T = "decline" });
    }

    // ---------- الجلسة ----------
    private void EnterSession(Role role)
    {
        // The previous session's leftovers are cleared before the new controller is created.
        IsIncoming = false;
        HomeError = "";
        IsLinkDegraded = false; LinkStatus = "";
        _resuming = false;
        Chat.Clear();
        RemoteFrame = null; _lastFrame = null; ControlRequested = false;
        ConnectionMode = "عبر الخادم";

        _session = new SessionController(_relay, role) { ForceGdiCapture = _settings.ForceGdiCapture };
        // _lastFrame follows every frame so that LeaveSession can save a thumbnail after
        // RemoteFrame is cleared.
        _session.FrameReceived += bmp => Ui(() => { RemoteFrame = bmp; _lastFrame = bmp; });
        _session.ChatReceived += m => Ui(() => AddChat(m.Text, false));
        _session.PermissionsChanged += p => Ui(() =>
        {
            // The flag makes PushPerms return early, so values received from the peer are not sent
            // back.
            _applyingRemotePerms = true;
            PermMouse = p.Mouse;
            PermKeyboard = p.Keyboard;
            _applyingRemotePerms = false;
        });
        _session.ControlRequested += () => Ui(() => ControlRequested = true);
        _session.ClipboardReceived += t => Ui(() => { try { System.Windows.Clipboard.SetText(t); } catch { } AddSystem("تم تحديث الحافظة من الطرف الآخر."); });

        // The first argument marks the host side. The peer's signaling goes out through the relay
        // and comes back through OnSignal.
        _p2p = new WebRtcPeer(role == Role.Host, m => _relay.SendSignalAsync(m));
        _p2p.ChannelsOpen += () => Ui(() =>
        {
            // Keeps the video label if the video track was reported before the channels opened.
            if (ConnectionMode != "مباشر (P2P · فيديو)") ConnectionMode = "مباشر (P2P)";
            if (IsHost) _session?.ResyncPermissions(); else PushQuality();
        });
        _p2p.VideoTrackReady += () => Ui(() => { if (AppState == "session") ConnectionMode = "مباشر (P2P · فيديو)"; });
        _p2p.Closed += () => Ui(() => { if (AppState == "session") ConnectionMode = "عبر الخادم"; });
        // The peer is attached before either Start call.
        _session.AttachWebRtc(_p2p);
        _session.Start();
        _p2p.Start();

        IsHost = role == Role.Host;
        IsGuest = role == Role.Guest;
        RoleText = IsHost ? "مستضيف" : "ضيف";

        AppState = "session";
        // Only a guest records the device, and only with the 9-digit id captured by Connect.
        if (IsGuest && _sessionPeerId.Length == 9) UpsertRecent(_sessionPeerId, _sessionPeerPassword);

        // الصلاحيات الافتراضية
        if (IsHost)
        {
            // The host starts with both permissions on. They are sent explicitly because the flag
            // suppresses PushPerms here.
            _applyingRemotePerms = true;
            PermMouse = true;
            PermKeyboard = true;
            _applyingRemotePerms = false;
            _session?.SetPermissions(true, true);
        }
        else
        {
            // The guest starts with both off until the host's permissions arrive.
            _applyingRemotePerms = true;
            PermMouse = false;
            PermKeyboard = false;
            _applyingRemotePerms = false;
            PushQuality();
        }
    }

    private void EndSession()
    {
        _ = _relay.SendSignalAsync(new SignalMessage { T = "bye" });
        LeaveSession("انتهت الجلسة.");
    }

    private void LeaveSession(string status)
    {
        // The thumbnail is taken before _lastFrame and the session are cleared.
        if (IsGuest && _lastFrame != null && _sessionPeerId.Length == 9) SaveThumb(_sessionPeerId, _lastFrame);  // مصغّرة قبل مسح الإطار
        _session?.Dispose();
        _session = null;
        _p2p?.Dispose();
        _p2p = null;
        // The resume token is dropped, so a later fault won't try to resume this session.
        ConnectionMode = ""; _rt = null; _lastFrame = null; _resuming = false;
        RemoteFrame = null;
        IsHost = IsGuest = false;
        ControlRequested = false;
        IsLinkDegraded = false; LinkStatus = "";
        AppState = "home";
        ConnectionStatus = status;
    }

    private void SendChat()
    {
        // The text is sent trimmed, echoed locally as our own line, and the draft is cleared.
        var text = ChatDraft.Trim();
        if (text.Length == 0 || _session == null) return;
        _session.SendChat(text);
        AddChat(text, true);
        ChatDraft = "";
    }
    // ---------- أحداث الواجهة ----------
    private void PushPerms()
    {
        // Only the host, acting on its own toggle, sends permissions. Sending them also answers
        // and clears a pending control request.
        if (_applyingRemotePerms || !IsHost || _session == null) return;
        _session.SetPermissions(PermMouse, PermKeyboard);
        ControlRequested = false;
    }

    // ---------- مساعدات ----------
    private void AddChat(string text, bool mine)
        => Chat.Add(new ChatLine(text, mine, DateTime.Now.ToString("HH:mm"), false));

    private void AddSystem(string text)
        => Chat.Add(new ChatLine(text, false, DateTime.Now.ToString("HH:mm"), true));

    /// <summary>
    /// Keeps only digit characters as ASCII digits, e.g. "12 34-56789" or "١٢٣٤٥٦٧٨٩" becomes "123456789".
    /// </summary>
    private static string DigitsOnly(string s) => new(s.Where(char.IsDigit).Select(c => (char)('0' + (int)char.GetNumericValue(c))).ToArray());

    /// <summary>
    /// Spaces a 9-character id into three groups of three.
    /// </summary>
    private static string Group(string id)
        => id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;

    private static void Ui(Action a)
    {
        var app = System.Windows.Application.Current;
        // Without an Application, the action runs inline on the caller's thread.
        if (app == null) { a(); return; }                 // اختبارات/بدون نافذة
        // Invoke blocks the calling thread until the dispatcher has run the action.
        if (app.Dispatcher.CheckAccess()) a(); else app.Dispatcher.Invoke(a);
    }

    // ---------- التنظيف ----------
    public void Shutdown()
    {
        // Each step has its own try, so one failure doesn't skip the rest. The waits are bounded
        // at 500 ms and 1500 ms.
        try { _presenceTimer.Stop(); } catch { }
        try { if (_session != null) _relay.SendSignalAsync(new SignalMessage { T = "bye" }).Wait(500); } catch { }
        try { _session?.Dispose(); } catch { }
        try { _p2p?.Dispose(); } catch { }
        try { _relay.CloseAsync().Wait(1500); } catch { }
        try { _relay.Dispose(); } catch { }
    }

    /// <summary>
    /// Dispose and Shutdown share one path.
    /// </summary>
    public void Dispose() => Shutdown();

    // ---------- تنفيذ INotifyPropertyChanged ----------
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false for an equal value. Callers such as SelectedQuality and the permission
        // setters rely on this to avoid re-sending.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
