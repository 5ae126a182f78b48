using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using CynoTro.Native;
using CynoTro.Net;
using CynoTro.Sessions;
using QRCoder;

namespace CynoTro;

/// <summary>
/// The one window: creates the LAN server, the relay link, the sessions hub,
/// the updater and the tray, joins their events, and shows pairing, sessions,
/// clipboard history and devices.
/// </summary>
public partial class MainWindow : Window
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private const int MaxLogLines = 500;

    private readonly ScanServer _server = new();
    private readonly RelayClient _relay = new();
    private readonly SessionHub _hub;
    private readonly UpdateService _updates = new();
    private readonly TrayManager _tray;
    private HwndSource? _source;

    // The text a phone just put on the clipboard, so it isn't echoed back.
    private string? _fromPhone;

    public MainWindow()
    {
        InitializeComponent();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norsabex");
        Directory.CreateDirectory(dir);
        _hub = new SessionHub(new SessionDb(Path.Combine(dir, "sessions.db")));
        _tray = new TrayManager(this);

        _server.Router = _hub.HandleAsync;
        _relay.Router = _hub.HandleAsync;
        _server.ClientGone = _hub.ClientGone;
        _server.AllowAutoConnect = () => AutoConnectSetting.Allowed;
        _relay.AllowAutoConnect = () => AutoConnectSetting.Allowed;

        _server.OnLog += Log;
        _relay.OnLog += Log;
        _hub.OnLog += Log;
        _server.OnScan += OnScan;
        _relay.OnScan += OnScan;
        _server.OnClip += OnClip;
        _relay.OnClip += OnClip;
        _server.OnPhonePaired += (id, name, app) => DeviceRegistry.Seen(id, name ?? "", "wifi", app);
        _relay.OnPhoneSeen += (id, name, app) => DeviceRegistry.Seen(id, name, "internet", app);
        _server.OnPhoneGone += DeviceRegistry.Gone;
        _server.OnCompatIssue += OnCompatIssue;
        _relay.OnCompatIssue += OnCompatIssue;
        _relay.OnStateChanged += (connected, phones) => Ui(() => RelayStatus.Text = connected
            ? $"Internet: connected, {phones} phone(s) online"
            : "Internet: offline");
        _hub.SessionChanged += _ => Ui(RefreshSessions);
        ClipHistory.Changed += () => Ui(RefreshClips);
        DeviceRegistry.Changed += () => Ui(RefreshDevices);

        TrayBox.IsChecked = TrayManager.Enabled;
        TrayBox.Click += (_, _) => TrayManager.Enabled = TrayBox.IsChecked == true;
        SendClipsBox.IsChecked = ClipSettings.SendEnabled;
        SendClipsBox.Click += (_, _) => ClipSettings.SendEnabled = SendClipsBox.IsChecked == true;
        AutoConnectBox.IsChecked = AutoConnectSetting.Allowed;
        AutoConnectBox.Click += (_, _) => AutoConnectSetting.Allowed = AutoConnectBox.IsChecked == true;
        ClipSizeBox.ItemsSource = ClipHistory.SizeOptions;
        ClipSizeBox.SelectedItem = ClipHistory.MaxRecent;
        ClipSizeBox.SelectionChanged += (_, _) => ClipHistory.MaxRecent = (int)ClipSizeBox.SelectedItem;

        _server.Start();
        _relay.Start();
        ShowPairing();
        RefreshSessions();
        RefreshClips();
        RefreshDevices();

        // A check, a download and a restart the operator never has to start.
        Loaded += async (_, _) =>
        {
            if (await _updates.CheckAndDownloadAsync(Log) is not null)
            {
                _updates.RestartToUpdate();
            }
        };
    }

    private void Ui(Action action) => Dispatcher.BeginInvoke(action);

    private void Log(string line) => Ui(() =>
    {
        LogList.Items.Add($"{DateTime.Now:HH:mm:ss}  {line}");
        if (LogList.Items.Count > MaxLogLines) { LogList.Items.RemoveAt(0); }
        LogList.ScrollIntoView(LogList.Items[^1]);
    });

    private void ShowPairing()
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(_server.PairingPayload(_relay.SecretForQr), QRCodeGenerator.ECCLevel.M);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(8));
        image.EndInit();
        QrImage.Source = image;
        AddressText.Text = $"{_server.LocalIPv4()}:{_server.Port}";
    }

    // ── phones → PC ──────────────────────────────────────────────────

    private void OnScan(ScanMessage m) => Ui(() =>
    {
        var (events, sent, error) = Win32Typer.TypeTextReport(m.text ?? "");
        foreach (var key in m.keys ?? [])
        {
            if (key == "enter") { Win32Typer.PressKey(Win32Typer.VK_RETURN); }
            else if (key == "tab") { Win32Typer.PressKey(Win32Typer.VK_TAB); }
        }
        if (sent < events)
        {
            Log($"✗ Windows blocked the typing (error {error}): the focused window runs as administrator"
                + (Win32Typer.IsElevated() ? "" : " and CynoTro does not — run CynoTro as administrator to type there"));
        }
    });

    private void OnClip(string text) => Ui(() =>
    {
        _fromPhone = text;
        try { Clipboard.SetText(text); } catch { }
        ClipHistory.Add(text, "phone");
    });

    private void OnCompatIssue(string relation, string phoneVersion) => Ui(() =>
    {
        var agentTooOld = relation == "agent_too_old";
        BannerText.Text = agentTooOld
            ? $"A phone runs Norsabex {phoneVersion}, which needs a newer CynoTro than this one ({Compat.AgentVersion}). Update CynoTro."
            : $"A phone runs Norsabex {phoneVersion}, which is too old for this CynoTro. Update Norsabex on the phone from Google Play.";
        BannerAbout.Visibility = agentTooOld ? Visibility.Visible : Visibility.Collapsed;
        Banner.Visibility = Visibility.Visible;
    });

    // ── PC → phones ──────────────────────────────────────────────────

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _source = (HwndSource)PresentationSource.FromVisual(this);
        _source.AddHook(WndProc);
        ClipboardNative.AddClipboardFormatListener(_source.Handle);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE) { OnPcClipboardChanged(); }
        return nint.Zero;
    }

    private void OnPcClipboardChanged()
    {
        if (!ClipSettings.SendEnabled) { return; }
        string text;
        try
        {
            if (!Clipboard.ContainsText()) { return; }
            text = Clipboard.GetText();
        }
        catch { return; } // another program still holds the clipboard
        if (string.IsNullOrWhiteSpace(text) || text == _fromPhone) { return; }
        ClipHistory.Add(text, "pc");
        var message = new { t = "clip", text };
        _ = _server.BroadcastAsync(message);
        _ = _relay.BroadcastAsync(message);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_source is not null) { ClipboardNative.RemoveClipboardFormatListener(_source.Handle); }
        _server.Stop();
        _relay.Stop();
        _tray.Dispose();
        base.OnClosed(e);
    }

    private void OnAbout(object sender, RoutedEventArgs e) => new AboutWindow(_updates, Log) { Owner = this }.ShowDialog();

    // ── Sessions tab ─────────────────────────────────────────────────

    private SessionRecord? SelectedSession => (SessionList.SelectedItem as SessionItem)?.Session;

    private void RefreshSessions()
    {
        var selected = SelectedSession?.Id;
        var items = _hub.Db.AllSessions().Select(s => new SessionItem(s, s.Name, SessionRules.Pretty(s.Code),
            SessionRules.Label(s.Rule), s.ExpectedCount is { } n ? $"{s.Rows} / {n}" : s.Rows.ToString(),
            _hub.MembersOf(s.Id), s.ClosedAt is not null ? "closed" : s.Locked ? "locked" : "open")).ToList();
        SessionList.ItemsSource = items;
        SessionList.SelectedItem = items.FirstOrDefault(i => i.Session.Id == selected);
    }

    private async void OnNewSession(object sender, RoutedEventArgs e)
    {
        var dlg = new NewSessionDialog { Owner = this };
        if (dlg.ShowDialog() != true) { return; }
        var session = await _hub.CreateLiveAsync(dlg.SessionName, dlg.Rule, dlg.Expected, dlg.Notes);
        Log($"Session \"{session.Name}\" started — phones join with code {SessionRules.Pretty(session.Code)}");
        RefreshSessions();
    }

    private async void OnToggleLock(object sender, RoutedEventArgs e)
    {
        if (SelectedSession is { } s) { await _hub.SetLockedAsync(s.Id, !s.Locked); }
    }

    private async void OnCloseSession(object sender, RoutedEventArgs e)
    {
        if (SelectedSession is { ClosedAt: null } s) { await _hub.CloseAsync(s.Id); }
    }

    private async void OnDeleteSession(object sender, RoutedEventArgs e)
    {
        if (SelectedSession is { } s && MessageBox.Show(this, $"Delete \"{s.Name}\" and its {s.Rows} scans?", "CynoTro",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            await _hub.DeleteAsync(s.Id);
        }
    }

    // ── Clipboard tab ────────────────────────────────────────────────

    private ClipEntry? SelectedClip => ClipList.SelectedItem as ClipEntry;

    private void RefreshClips() => ClipList.ItemsSource = ClipHistory.All();

    private void OnCopyClip(object sender, RoutedEventArgs e)
    {
        if (SelectedClip is { } c) { try { Clipboard.SetText(c.Text); } catch { } }
    }

    private void OnPinClip(object sender, RoutedEventArgs e)
    {
        if (SelectedClip is { } c) { ClipHistory.SetPinned(c.Text, !c.Pinned); }
    }

    private void OnRemoveClip(object sender, RoutedEventArgs e)
    {
        if (SelectedClip is { } c) { ClipHistory.Remove(c.Text); }
    }

    private void OnClearClips(object sender, RoutedEventArgs e) => ClipHistory.ClearUnpinned();

    // ── Devices tab ──────────────────────────────────────────────────

    private void RefreshDevices() => DeviceList.ItemsSource = DeviceRegistry.All()
        .Select(d => new DeviceItem(d.Device.Id, d.Device.Name, d.Device.Transport, d.Device.App,
            d.Device.LastSeenUtc.ToLocalTime().ToString("g"), d.Online ? "online" : ""))
        .ToList();

    private void OnForgetDevice(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is DeviceItem d) { DeviceRegistry.Forget(d.Id); }
    }
}

/// <summary>One row of the Sessions tab.</summary>
public sealed record SessionItem(SessionRecord Session, string Name, string Code, string Rule, string Count, int Members, string State);

/// <summary>One row of the Devices tab.</summary>
public sealed record DeviceItem(string Id, string Name, string Transport, string App, string LastSeen, string Online);
