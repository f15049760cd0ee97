using System.Runtime.InteropServices;

namespace TextExpander.App.Native;

/// <summary>
/// Collects keyboard input and sends it with one SendInput, so nothing the user types can land
/// in between. Every keystroke carries <paramref name="marker"/>, which is how the keyboard hook
/// tells them apart from the user's own.
/// </summary>
internal sealed class InputBuilder(nuint marker)
{
    private readonly List<Win32.INPUT> _inputs = [];

    /// <summary>One keyboard input as given.</summary>
    public InputBuilder Raw(ushort virtualKey, ushort scanCode, uint flags)
    {
        _inputs.Add(new Win32.INPUT
        {
            type = Win32.INPUT_KEYBOARD,
            u = new Win32.INPUTUNION
            {
                ki = new Win32.KEYBDINPUT { wVk = virtualKey, wScan = scanCode, dwFlags = flags, dwExtraInfo = marker },
            },
        });
        return this;
    }

    /// <summary>A key going down, or up.</summary>
    public InputBuilder Key(ushort virtualKey, bool up = false, bool extended = false) =>
        Raw(virtualKey, (ushort)Win32.MapVirtualKeyW(virtualKey, Win32.MAPVK_VK_TO_VSC),
            (up ? Win32.KEYEVENTF_KEYUP : 0) | (extended ? Win32.KEYEVENTF_EXTENDEDKEY : 0));

    /// <summary>A key pressed and released.</summary>
    public InputBuilder Tap(ushort virtualKey) => Key(virtualKey).Key(virtualKey, up: true);

    /// <summary>The text as Unicode keystrokes, whatever the keyboard layout.</summary>
    public InputBuilder Text(string text)
    {
        foreach (var c in text)
        {
            Raw(0, c, Win32.KEYEVENTF_UNICODE);
            Raw(0, c, Win32.KEYEVENTF_UNICODE | Win32.KEYEVENTF_KEYUP);
        }
        return this;
    }

    /// <summary>Sends what was collected and starts over; returns how many inputs Windows took.</summary>
    public uint Send()
    {
        if (_inputs.Count == 0)
        {
            return 0;
        }

        var inputs = _inputs.ToArray();
        _inputs.Clear();
        return Win32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Win32.INPUT>());
    }
}
