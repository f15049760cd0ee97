using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace TextExpander.App.Native;

/// <summary>Sizes and places the app's popups beside the point the user is typing at.</summary>
internal static class PopupPlacement
{
    // Room left between the anchor and the popup, in device-independent units.
    private const double Gap = 4;

    /// <summary>
    /// Gives the window a client area of <paramref name="width"/> by <paramref name="height"/>
    /// device-independent units at the scale of the anchor's monitor, and puts it below the
    /// anchor, or above it where there is no room below, inside that monitor's work area.
    /// </summary>
    public static void Place(AppWindow window, PointInt32 anchor, double width, double height)
    {
        var monitor = Win32.MonitorFromPoint(new Win32.POINT { X = anchor.X, Y = anchor.Y }, Win32.MONITOR_DEFAULTTONEAREST);
        var scale = Win32.GetDpiForMonitor(monitor, Win32.MDT_EFFECTIVE_DPI, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
        window.ResizeClient(new SizeInt32((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale)));

        var area = DisplayArea.GetFromPoint(anchor, DisplayAreaFallback.Nearest).WorkArea;
        var size = window.Size;
        var gap = (int)(Gap * scale);
        var y = anchor.Y + gap;
        if (y + size.Height > area.Y + area.Height)
        {
            y = anchor.Y - gap - size.Height;
        }

        var x = Math.Clamp(anchor.X, area.X, Math.Max(area.X, area.X + area.Width - size.Width));
        y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Y + area.Height - size.Height));
        window.Move(new PointInt32(x, y));
    }
}
