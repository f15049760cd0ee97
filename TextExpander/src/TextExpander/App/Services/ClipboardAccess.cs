using System.Runtime.InteropServices;
using System.Text;
using TextExpander.App.Native;

namespace TextExpander.App.Services;

/// <summary>
/// One copy of every clipboard format there is, kept opaque and restored exactly.
///
/// Copy-expand-restore has to give back what it found, and what the clipboard holds is not only
/// text: an image, a file list, a table cell. Each format's bytes are kept as they are.
/// </summary>
/// <remarks>
/// Nothing re-renders a format: it keeps its bytes only. A format that holds a GDI handle (a
/// palette, a metafile, a bitmap) is skipped rather than copied, because its bytes are not
/// its content.
/// </remarks>
internal sealed record ClipboardSnapshot(IReadOnlyList<(uint Format, byte[] Data)> Items);

internal static class ClipboardAccess
{
    // Past this size the clipboard is not captured at all.
    private const long MaxSnapshotBytes = 64L << 20;

    public static ClipboardSnapshot? Capture()
    {
        var items = new List<(uint, byte[])>();
        long bytes = 0;
        for (uint format = Win32.EnumClipboardFormats(0); format != 0; format = Win32.EnumClipboardFormats(format))
        {
            if (IsGdiHandle(format))
                continue;
            var handle = Win32.GetClipboardData(format);
            if (handle == 0)
                continue;
            var size = Win32.GlobalSize(handle);
            if (size == 0)
                continue;
            bytes += (long)size;
            if (bytes > MaxSnapshotBytes)
                return null;
            var lockAddress = Win32.GlobalLock(handle);
            if (lockAddress == 0)
                continue;
            try
            {
                var data = new byte[(int)size];
                Marshal.Copy(lockAddress, data, 0, data.Length);
                items.Add((format, data));
            }
            finally { Win32.GlobalUnlock(handle); }
        }
        return new ClipboardSnapshot(items);
    }

    public static bool SetSnippet(string text, string? html)
    {
        if (!Win32.EmptyClipboard())
            return false;
        var ok = Put(Win32.CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));
        if (html is not null)
            ok &= Put(HtmlFormat, Encoding.UTF8.GetBytes(html + "\0"));
        KeepOutOfHistory();
        return ok;
    }

    public static void Restore(ClipboardSnapshot snapshot)
    {
        Win32.EmptyClipboard();
        foreach (var (format, data) in snapshot.Items)
            Put(format, data);
        if (snapshot.Items.Count > 0)
            KeepOutOfHistory();
    }

    /// <summary>Marks the clipboard's content as not for clipboard monitors, the clipboard
    /// history or the cloud clipboard.</summary>
    private static void KeepOutOfHistory()
    {
        var no = BitConverter.GetBytes(0);            // a zero DWORD opts out of all three
        Put(ExcludeFromMonitors, no);
        Put(CanIncludeInHistory, no);
        Put(CanUploadToCloud, no);
    }

    private static bool Put(uint format, byte[] data)
    {
        var handle = Win32.GlobalAlloc(2 /*GMEM_MOVEABLE*/, (nuint)Math.Max(data.Length, 1));
        if (handle == 0)
            return false;
        var pointer = Win32.GlobalLock(handle);
        if (pointer == 0)
        {
            Win32.GlobalFree(handle);
            return false;
        }
        Marshal.Copy(data, 0, pointer, data.Length);
        Win32.GlobalUnlock(handle);
        if (Win32.SetClipboardData(format, handle) != 0)
            return true;                         // the system owns the memory now
        Win32.GlobalFree(handle);
        return false;
    }

    /// <summary>Formats whose data is a GDI handle rather than memory: restored as bytes they'd
    /// be decoded into a handle that means nothing to the window reading them.</summary>
    private static bool IsGdiHandle(uint format) => format switch
    {
        2 /*CF_BITMAP*/ or 3 /*CF_METAFILEPICT*/ or 9 /*CF_PALETTE*/ or 14 /*CF_ENHMETAFILE*/
            or 128 /*CF_OWNERDISPLAY*/ or 130 /*CF_DSPBITMAP*/ or 131 /*CF_DSPMETAFILEPICT*/
            or 142 /*CF_DSPENHMETAFILE*/ => true,
        >= 0x300 and <= 0x3FF => true,   // CF_GDIOBJFIRST..CF_GDIOBJLAST
        _ => false,
    };

    private static readonly uint HtmlFormat = Win32.RegisterClipboardFormatW("HTML Format");
    private static readonly uint ExcludeFromMonitors = Win32.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
    private static readonly uint CanIncludeInHistory = Win32.RegisterClipboardFormatW("CanIncludeInClipboardHistory");
    private static readonly uint CanUploadToCloud = Win32.RegisterClipboardFormatW("CanUploadToCloudClipboard");
}
