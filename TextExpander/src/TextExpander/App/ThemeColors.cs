/*
 * Reads the current Windows accent palette and returns two hex color strings, using lighter shades
 * for a dark theme and darker ones otherwise.
 */
using Windows.UI.ViewManagement;

namespace TextExpander.App;

internal static class ThemeColors
{
    public static (string Accent, string AccentText) Accent(bool dark)
    {
        var settings = new UISettings();
        var accent = settings.GetColorValue(dark ? UIColorType.AccentLight2 : UIColorType.AccentDark1);
        var soft = settings.GetColorValue(dark ? UIColorType.AccentLight3 : UIColorType.AccentDark2);
        return (Hex(accent), Hex(soft));
    }

    /// <summary>
    /// Drops alpha and writes lowercase two-digit components, so red 255, green 0, blue 16 becomes
    /// #ff0010.
    /// </summary>
    private static string Hex(Windows.UI.Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
}
