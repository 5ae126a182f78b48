using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CynoTro.Native;

public static class Win32Typer
{
    public const ushort VK_RETURN = 0x0D;
    public const ushort VK_TAB = 0x09;

    /// <summary>Longest payload that is typed; longer text is cut to this length.</summary>
    public const int MaxPayloadChars = 4096;

    /// <summary>Type text into the focused window. One SendInput call per batch so
    /// the OS interleaves it atomically with the user's real keystrokes instead of
    /// a visible char-by-char drip.</summary>
    public static void TypeText(string text)
    {
        // Null or empty text sends nothing and never calls SendInput.
        if (string.IsNullOrEmpty(text)) { return; }
        // Cap first so the list never holds more than 2 × MaxPayloadChars inputs.
        text = Cap(text);
        // Every character becomes a key-down plus a key-up, so "ab\n" yields 6 events.
        var batch = new List<INPUT>(text.Length * 2);
        foreach (var ch in text)
        {
            if (ch == '\n') { AddKey(batch, VK_RETURN); continue; }
            if (ch == '\t') { AddKey(batch, VK_TAB); continue; }
            // '\r' is dropped so a CRLF line ending presses Enter once, not twice.
            if (ch == '\r') { continue; }
            AddUnicode(batch, ch);
        }
        Send(batch);
    }

    public static void PressKey(ushort vk)
    {
        var batch = new List<INPUT>(2);
        AddKey(batch, vk);
        Send(batch);
    }

    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const int INPUT_KEYBOARD = 1;

    private static void AddUnicode(List<INPUT> list, char ch)
    {
        // With KEYEVENTF_UNICODE the virtual key must be 0 and the UTF-16 code unit travels in
        // wScan; a surrogate pair goes out as two separate units.
        list.Add(MakeKey(0, ch, KEYEVENTF_UNICODE));
        list.Add(MakeKey(0, ch, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
    }

    private static void AddKey(List<INPUT> list, ushort vk)
    {
        list.Add(MakeKey(vk, 0, 0));
        list.Add(MakeKey(vk, 0, KEYEVENTF_KEYUP));
    }

    private static INPUT MakeKey(ushort vk, ushort scan, uint flags)
    {
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags, time = 0, dwExtraInfo = nint.Zero } }
        };
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// Counts UTF-16 code units, not user-visible characters.
    /// </summary>
    private static string Cap(string text)
        => text.Length > MaxPayloadChars ? text[..MaxPayloadChars] : text;

    /// <summary>Send the whole payload in ONE atomic SendInput batch and report
    /// exactly what the OS did. A UIPI block (target window at higher
    /// integrity, e.g. an elevated/UAC window) returns 0 with a last-error,
    /// which the UI surfaces as honest feedback instead of a false success.</summary>
    public static (int Events, uint Sent, int Error) TypeTextReport(string text)
    {
        text = Cap(text ?? "");
        var batch = new List<INPUT>(text.Length * 2);
        foreach (var ch in text)
        {
            if (ch == '\n') { AddKey(batch, VK_RETURN); continue; }
            if (ch == '\t') { AddKey(batch, VK_TAB); continue; }
            if (ch == '\r') { continue; }
            AddUnicode(batch, ch);
        }
        var inputs = batch.ToArray();
        // An empty or all-'\r' payload reports (0, 0, 0) without calling SendInput.
        if (inputs.Length == 0) { return (0, 0, 0); }
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        // The last error is read only when SendInput inserted fewer events than requested; a full
        // send reports 0.
        var err = sent < (uint)inputs.Length ? Marshal.GetLastWin32Error() : 0;
        return (inputs.Length, sent, err);
    }

    /// <summary>Whether THIS process is elevated — Windows cannot deliver
    /// keystrokes to an elevated foreground window from a medium-integrity
    /// process (UIPI), so receiving surfaces say so instead of failing silently.</summary>
    public static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            // Any failure reading the token counts as not elevated.
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static void Send(List<INPUT> inputs)
    {
        if (inputs.Count == 0) { return; }
        var arr = inputs.ToArray();
        // The inserted count is discarded here; TypeTextReport is the path that tells callers
        // whether input was blocked.
        SendInput((uint)arr.Length, arr, Marshal.SizeOf<INPUT>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HARDWAREINPUT
    {
        public uint uMsg;
        public ushort wParamL;
        public ushort wParamH;
    }

    /// <summary>
    /// All members share offset 0, so INPUT takes the size of its largest member, and
    /// Marshal.SizeOf&lt;INPUT&gt;() matches the cbSize that SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public int type;
        public InputUnion u;
    }
}
