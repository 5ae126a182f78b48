using System.IO;

namespace CynoTro;

/// <summary>
/// Whether this PC copies to the phone on its own. Off by default.
/// </summary>
internal static class ClipSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Norsabex", "clipsync");

    public static bool SendEnabled
    {
        get
        {
            // Only a trimmed "1" enables sending. A missing file, other content or a read error
            // all mean off, the opposite default to AutoConnectSetting.
            try { return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "1"; }
            catch { return false; }
        }
        set
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Write errors are ignored, leaving the old value.
                File.WriteAllText(FilePath, value ? "1" : "0");
            }
            catch
            {
            }
        }
    }
}
