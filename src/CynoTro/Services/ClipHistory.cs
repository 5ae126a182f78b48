using System.IO;
using System.Text.Json;

namespace CynoTro;

/// <summary>
/// Entries are identified by their exact Text. Every lookup, pin and remove matches on it.
/// </summary>
public sealed class ClipEntry
{
    public string Text { get; set; } = "";
    public DateTime AtUtc { get; set; }
    public bool Pinned { get; set; }
    public string Source { get; set; } = "phone";
}

/// <summary>
/// Everything that moved over the clipboard, kept on this PC only. The most recent
/// 10, 20 or 50 (your pick); pinned entries stay until you remove them. Unpinned
/// entries expire after 24 hours, and re-sharing the same text refreshes that
/// clock instead of adding a duplicate.
/// </summary>
public static class ClipHistory
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Norsabex");
    private static readonly string FilePath = Path.Combine(Dir, "clipboard.json");
    private static readonly string SizePath = Path.Combine(Dir, "clipsize");
    private static readonly object Gate = new();
    /// <summary>
    /// Loaded from disk once and then kept in memory. Later edits to the file by anything else are
    /// not read back.
    /// </summary>
    private static List<ClipEntry>? _items;

    public static readonly int[] SizeOptions = { 10, 20, 50 };
    public static readonly TimeSpan UnpinnedTtl = TimeSpan.FromHours(24);

    public static event Action? Changed;

    /// <summary>How many of the most recent unpinned entries to keep.</summary>
    public static int MaxRecent
    {
        get
        {
            try
            {
                if (File.Exists(SizePath) && int.TryParse(File.ReadAllText(SizePath).Trim(), out var n)
                    && SizeOptions.Contains(n))
                    return n;
            }
            catch
            {
            }
            // Falls back to 20 when the file is missing, unreadable, or holds a value outside
            // SizeOptions (e.g. 30).
            return 20;
        }
        set
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(SizePath, value.ToString());
            }
            catch
            {
            }
            // Prunes straight away so that lowering the size drops the surplus entries now.
            Prune();
        }
    }

    public static IReadOnlyList<ClipEntry> All()
    {
        lock (Gate)
        {
            Load();
            PruneLocked();
            return _items!.OrderByDescending(i => i.Pinned).ThenByDescending(i => i.AtUtc).ToList();
        }
    }

    /// <summary>Record shared text. Duplicates refresh the timestamp instead.</summary>
    public static void Add(string text, string source)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Trimmed before matching, so " abc" and "abc" become one entry.
        text = text.Trim();
        lock (Gate)
        {
            Load();
            var existing = _items!.FirstOrDefault(i => i.Text == text);
            if (existing is not null)
            {
                existing.AtUtc = DateTime.UtcNow;
                existing.Source = source;
            }
            else
            {
                _items!.Add(new ClipEntry { Text = text, AtUtc = DateTime.UtcNow, Source = source });
            }
            PruneLocked();
            Save();
        }
        // Raised after the lock is released, so handlers do not run while holding Gate.
        Changed?.Invoke();
    }

    public static void SetPinned(string text, bool pinned)
    {
        lock (Gate)
        {
            Load();
            var item = _items!.FirstOrDefault(i => i.Text == text);
            if (item is null) return;
            item.Pinned = pinned;
            if (pinned) item.AtUtc = DateTime.UtcNow; // a pinned entry never expires
            // Unpinning leaves AtUtc at the time of the last pin or share. An entry pinned more
            // than 24 hours ago is therefore removed by this prune.
            PruneLocked();
            Save();
        }
        Changed?.Invoke();
    }

    public static void Remove(string text)
    {
        lock (Gate)
        {
            Load();
            _items!.RemoveAll(i => i.Text == text);
            Save();
        }
        Changed?.Invoke();
    }

    public static void ClearUnpinned()
    {
        lock (Gate)
        {
            Load();
            _items!.RemoveAll(i => !i.Pinned);
            Save();
        }
        Changed?.Invoke();
    }

    private static void Prune()
    {
        lock (Gate)
        {
            Load();
            PruneLocked();
            Save();
        }
        Changed?.Invoke();
    }

    private static void PruneLocked()
    {
        // Expiry runs first, then the count cap. Pinned entries are exempt from both. With
        // MaxRecent 10 and 12 fresh unpinned entries, the two oldest are dropped.
        var cutoff = DateTime.UtcNow - UnpinnedTtl;
        _items!.RemoveAll(i => !i.Pinned && i.AtUtc < cutoff);
        var recentOnly = _items.Where(i => !i.Pinned)
            .OrderByDescending(i => i.AtUtc)
            .Skip(MaxRecent)
            .ToList();
        foreach (var extra in recentOnly) _items.Remove(extra);
    }

    private static void Load()
    {
        if (_items is not null) return;
        try
        {
            _items = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<ClipEntry>>(File.ReadAllText(FilePath)) ?? new List<ClipEntry>()
                : new List<ClipEntry>();
        }
        catch
        {
            // A corrupt or unreadable file starts an empty list, and the next Save overwrites it.
            _items = new List<ClipEntry>();
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Write failures are ignored. Changes still hold in memory for this session.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_items));
        }
        catch
        {
        }
    }
}
