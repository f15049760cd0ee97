namespace TextExpander.Core;

/// <summary>
/// A parsed shortcut; only TryParse builds one with a key and at least one modifier, so default
/// means none was set.
/// </summary>
public readonly record struct Hotkey(HotkeyModifiers Modifiers, int VirtualKey)
{
    /// <summary>
    /// The value that means "no hotkey".
    /// </summary>
    public const string Off = "Off";

    /// <summary>
    /// What the shortcut picker offers.
    /// </summary>
    public static IReadOnlyList<string> Choices { get; } = ["Ctrl+Alt+Space", "Ctrl+Shift+Space", "Alt+Space", Off];

    /// <summary>
    /// Parses "Ctrl+Alt+Space"; modifier names are case-insensitive, the key is A-Z, 0-9, Space or F1-F12.
    /// </summary>
    public static bool TryParse(string? text, out Hotkey hotkey)
    {
        hotkey = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var modifiers = HotkeyModifiers.None;
        var key = 0;
        foreach (var token in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToUpperInvariant())
            {
                case "CTRL" or "CONTROL": modifiers |= HotkeyModifiers.Control; break;
                case "ALT": modifiers |= HotkeyModifiers.Alt; break;
                case "SHIFT": modifiers |= HotkeyModifiers.Shift; break;
                case "WIN": modifiers |= HotkeyModifiers.Win; break;
                default:
                    // A second non-modifier token such as "A+B" is rejected rather than
                    // overwriting the first key.
                    if (key != 0) return false;
                    key = KeyCode(token.ToUpperInvariant());
                    if (key == 0) return false;
                    break;
            }
        }
        // A bare key with no modifier is refused, as is a modifier alone like "Ctrl+Alt".
        if (key == 0 || modifiers == HotkeyModifiers.None) return false;

        hotkey = new Hotkey(modifiers, key);
        return true;
    }

    /// <summary>A virtual-key code for a key name, or 0 when there isn't one.</summary>
    private static int KeyCode(string token) =>
        token switch
        {
            "SPACE" => 0x20,
            [var c] when char.IsAsciiLetterOrDigit(c) => token[0],
            ['F', .. var number] when int.TryParse(number, out var n) && n is >= 1 and <= 12 => 0x70 + n - 1,
            _ => 0,
        };
}
