using System.Runtime.InteropServices;

namespace CynoTro.Native;

/// <summary>
/// Clipboard-change notifications without polling.
/// AddClipboardFormatListener (Vista+, &lt;user32.h&gt;) reports changes at the
/// moment the clipboard is written.
/// </summary>
internal static class ClipboardNative
{
    /// <summary>
    /// Returns false on failure; SetLastError lets Marshal.GetLastWin32Error read the reason right
    /// after the call.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint hwnd);
}
