using System.IO;

namespace CynoTro;

/// <summary>
/// Whether the PC is allowed to connect to your own paired phones on its own.
/// On by default; only an explicit "0" turns it off.
/// </summary>
internal static class AutoConnectSetting
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Norsabex", "autoconnect");

    public static bool Allowed
    {
        get
        {
            // Only a trimmed "0" turns this off. A missing file, any other content or a read error
            // all count as allowed.
            try { return !File.Exists(FilePath) || File.ReadAllText(FilePath).Trim() != "0"; }
            catch { return true; }
        }
        set
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Write errors are ignored, so the previous setting stays in effect.
                File.WriteAllText(FilePath, value ? "1" : "0");
            }
            catch
            {
            }
        }
    }
}
