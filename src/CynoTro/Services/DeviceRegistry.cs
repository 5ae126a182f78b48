using System.IO;
using System.Text.Json;

namespace CynoTro;

public sealed class KnownDevice
{
    /// <summary>
    /// Id is the key. Seen and Forget match on it exactly.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Overwritten on every Seen with the transport of the latest sighting.
    /// </summary>
    public string Transport { get; set; } = "wifi"; // wifi | internet
    public string App { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}

/// <summary>
/// The phones you have connected to, so the list survives a restart, and which
/// of them are online right now.
/// </summary>
public static class DeviceRegistry
{
    public const int MaxDevices = 25;
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Norsabex", "devices.json");
    private static readonly object Gate = new();
    private static List<KnownDevice>? _items;

    public static event Action? Changed;

    /// <summary>
    /// A phone reached over the internet and last seen within this window counts
    /// as online.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(3);

    public static IReadOnlyList<(KnownDevice Device, bool Online)> All()
    {
        lock (Gate)
        {
            Load();
            return _items!
                .OrderByDescending(d => IsOnline(d)).ThenByDescending(d => d.LastSeenUtc)
                .Select(d => (d, IsOnline(d)))
                .ToList();
        }
    }

    /// <summary>
    /// Wi-Fi presence comes from the in-memory set, whatever Transport says. Internet devices count
    /// by time: last seen 2 minutes ago is online, 4 minutes is not.
    /// </summary>
    private static bool IsOnline(KnownDevice d) =>
        _wifiOnline.Contains(d.Id) || (d.Transport == "internet" && DateTime.UtcNow - d.LastSeenUtc < OnlineWindow);

    public static void Seen(string id, string name, string transport, string? app = null)
    {
        // An empty id is ignored and never stored.
        if (string.IsNullOrEmpty(id)) return;
        lock (Gate)
        {
            Load();
            var d = _items!.FirstOrDefault(x => x.Id == id);
            if (d is null)
            {
                d = new KnownDevice { Id = id, FirstSeenUtc = DateTime.UtcNow };
                _items.Add(d);
            }
            // A blank name never overwrites a stored one. "phone" is used only when no name was
            // ever given.
            if (!string.IsNullOrWhiteSpace(name)) d.Name = name;
            if (string.IsNullOrWhiteSpace(d.Name)) d.Name = "phone";
            if (!string.IsNullOrWhiteSpace(app)) d.App = app;
            d.Transport = transport;
            d.LastSeenUtc = DateTime.UtcNow;
            // A Wi-Fi device stays online until Gone or Forget removes it. A later internet
            // sighting does not clear it.
            if (transport == "wifi") _wifiOnline.Add(id);
            // Keeps the 25 most recently seen. The device just seen has the newest time, so it is
            // never the one dropped.
            foreach (var extra in _items.OrderByDescending(x => x.LastSeenUtc).Skip(MaxDevices).ToList())
                _items.Remove(extra);
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>A live device was dropped (its connection closed). Only affects
    /// what the device list shows; changes no setting.</summary>
    public static void Gone(string id)
    {
        // Touches only the in-memory set, so nothing is loaded or saved.
        lock (Gate) _wifiOnline.Remove(id);
        Changed?.Invoke();
    }

    /// <summary>Forget a device.</summary>
    public static void Forget(string id)
    {
        lock (Gate)
        {
            Load();
            _items!.RemoveAll(x => x.Id == id);
            _wifiOnline.Remove(id);
            Save();
        }
        Changed?.Invoke();
    }

    public static int OnlineCount
    {
        get { lock (Gate) { Load(); return _items!.Count(IsOnline); } }
    }

    private static void Load()
    {
        if (_items is not null) return;
        try
        {
            _items = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<KnownDevice>>(File.ReadAllText(FilePath)) ?? new()
                : new List<KnownDevice>();
        }
        catch { _items = new List<KnownDevice>(); }
    }

    /// <summary>Seen on the local network right now - kept in memory only,
    /// never on disk.</summary>
    private static readonly HashSet<string> _wifiOnline = new();

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_items));
        }
        catch
        {
        }
    }
}
