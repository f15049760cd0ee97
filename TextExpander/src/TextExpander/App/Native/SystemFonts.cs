using System.Runtime.InteropServices;

namespace TextExpander.App.Native;

/// <summary>The font families installed on this PC.</summary>
internal static class SystemFonts
{
    // Where the face name starts in the LOGFONTW at the head of ENUMLOGFONTEXW.
    private static readonly int FaceNameOffset = (int)Marshal.OffsetOf<Win32.LOGFONTW>(nameof(Win32.LOGFONTW.lfFaceName));

    /// <summary>The family names, sorted, without the vertical "@" variants.</summary>
    public static Task<string[]> GetAsync() => Task.Run(() =>
    {
        var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var dc = Win32.GetDC(0);
        try
        {
            var query = new Win32.LOGFONTW { lfCharSet = Win32.DEFAULT_CHARSET, lfFaceName = "" };
            Win32.EnumFontFamiliesExW(dc, ref query, (logFont, _, _, _) =>
            {
                var name = Marshal.PtrToStringUni(logFont + FaceNameOffset);
                if (!string.IsNullOrEmpty(name) && name[0] != '@')
                {
                    names.Add(name);
                }
                return 1;
            }, 0, 0);
        }
        finally
        {
            Win32.ReleaseDC(0, dc);
        }
        return names.ToArray();
    });
}
