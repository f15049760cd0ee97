using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using Windows.Graphics;

namespace TextExpander.App.Native;

/// <summary>
/// Where the user's caret is, as the bottom-left corner of its rectangle on screen.
/// </summary>
internal static class Caret
{
    // Tallest element frame still taken as a text field; anything taller is more likely a whole
    // document or window than the field being typed in.
    private const int MaxFieldHeight = 120;

    private static IUIAutomation? s_automation;

    private static readonly TimeSpan AccessibilityTimeout = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Where to open a popup for the given window: the system caret, then MSAA, then UI
    /// Automation, and last the mouse pointer.
    /// </summary>
    /// <remarks>
    /// A hung provider can stop AccessibleObjectFromWindow or UI Automation from returning, so
    /// both run on a worker and are given up on after a timeout.
    /// </remarks>
    public static async Task<PointInt32> LocateAsync(nint window)
    {
        // Rule one: a genuine system caret — exact, and nothing below can beat it.
        if (SystemCaret(window) is { } sys)
            return sys;

        // Rules two and three may touch a provider wedged on its own thread. The await bounds
        // the added latency; the pointer is the fallback on timeout.
        try
        {
            var placed = await Task.Run(
                () => AccessibleCaret(window) ?? FromUiAutomation()).WaitAsync(AccessibilityTimeout);
            if (placed is { } p)
                return p;
        }
        catch (TimeoutException) { }

        // Rule four: the mouse pointer.
        Win32.GetCursorPos(out var cursor);
        return new PointInt32(cursor.X, cursor.Y);
    }

    /// <summary>The thread's real caret, if its owner keeps one.</summary>
    private static PointInt32? SystemCaret(nint window)
    {
        var thread = Win32.GetWindowThreadProcessId(window, out _);
        var info = new Win32.GUITHREADINFO { cbSize = Marshal.SizeOf<Win32.GUITHREADINFO>() };
        if (!Win32.GetGUIThreadInfo(thread, ref info) || info.hwndCaret == 0)
            return null;

        var point = new Win32.POINT { X = info.rcCaret.Left, Y = info.rcCaret.Bottom };
        return Win32.ClientToScreen(info.hwndCaret, ref point)
            ? new PointInt32(point.X, point.Y)
            : null;
    }

    /// <summary>
    /// The caret reported through MSAA.
    /// </summary>
    private static PointInt32? AccessibleCaret(nint window)
    {
        // The focused child first, then the window itself.
        var thread = Win32.GetWindowThreadProcessId(window, out _);
        var info = new Win32.GUITHREADINFO { cbSize = Marshal.SizeOf<Win32.GUITHREADINFO>() };
        var focused = Win32.GetGUIThreadInfo(thread, ref info) ? info.hwndFocus : 0;
        var candidates = focused != 0 && focused != window ? [focused, window] : new[] { window };

        foreach (var hwnd in candidates)
        {
            // The window's caret object (OBJID_CARET).
            if (Win32.AccessibleObjectFromWindow(
                    hwnd, Win32.OBJID_CARET, in Win32.IID_IAccessible, out var caretObj) != 0)
                continue;
            if (caretObj is not IAccessible caret)
                continue;

            try
            {
                if (caret.get_accState(0) is int state && (state & Win32.STATE_SYSTEM_INVISIBLE) != 0)
                    continue;
                caret.accLocation(out var caretX, out var caretY, out _, out var caretH, 0);
                return caretH > 0 ? new PointInt32(caretX, caretY + caretH) : null;
            }
            catch (COMException) { }
            finally { Marshal.ReleaseComObject(caret); }
        }

        return null;
    }

    /// <summary>The caret of the focused element, through UI Automation.</summary>
    private static PointInt32? FromUiAutomation()
    {
        try
        {
            var automation = s_automation ??= new CUIAutomation8();

            var element = automation.GetFocusedElement();
            if (element is null)
                return null;

            // UI Automation's TextPattern is the one that understands text and its selection,
            // which the element's own bounding rectangle does not: over an edit field that
            // rectangle is the whole field, so the popup lands in the middle of it instead of
            // under the insertion point. A field with no TextPattern falls through to that
            // rectangle, and below that to the pointer.
            if (element.GetCurrentPattern(UIA_PatternIds.UIA_TextPattern2Id) is IUIAutomationTextPattern2 text2)
            {
                // GetCaretRange answers for the caret itself, even with no selection.
                var range = text2.GetCaretRange(out _);
                if (BottomLeft(range) is { } careted)
                    return careted;
            }

            if (element.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId) is IUIAutomationTextPattern text)
            {
                var selection = text.GetSelection();
                if (selection is not null && selection.Length > 0)
                    if (BottomLeft(selection.GetElement(0)) is { } selected)
                        return selected;
            }

            // Nothing answered: the element's own frame, when it is a frame rather than the
            // whole of a window that holds focus along with it.
            var r = element.CurrentBoundingRectangle;
            var height = r.bottom - r.top;
            return r.right > r.left && height > 0 && height <= MaxFieldHeight
                ? new PointInt32(r.left, r.bottom)
                : null;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            return null;
        }
    }

    // Bottom-left of a text range, each measurement falling back to the next.
    private static PointInt32? BottomLeft(IUIAutomationTextRange? range)
    {
        if (range is null) return null;

        // For a degenerate empty range — the common case, the caret — many providers report
        // the caret's own line-high rectangle.
        if (Rectangle(range) is { } caret)
            return new((int)caret.Left, (int)(caret.Top + caret.Height));

        // Some providers reject the degenerate query; measure the character at the caret instead.
        var run = range.Clone();
        run.ExpandToEnclosingUnit(TextUnit.TextUnit_Character);
        if (Rectangle(run) is { } character)
            return new((int)character.Left, (int)(character.Top + character.Height));

        // Running off the end of the line measures nothing either: step back to the last
        // character and answer from its right edge.
        var last = range.Clone();
        last.MoveEndpointByUnit(TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, TextUnit.TextUnit_Character, -1);
        if (Rectangle(last) is { } previous)
            return new((int)(previous.Left + previous.Width), (int)(previous.Top + previous.Height));

        return null;
    }

    /// <summary>
    /// A measured rectangle, or null for one with no height: some providers answer a degenerate
    /// range with all zeros.
    /// </summary>
    private static (double Left, double Top, double Width, double Height)? Rectangle(IUIAutomationTextRange range)
    {
        var r = range.GetBoundingRectangles();
        return r is { Length: >= 4 } && r[3] > 0
            ? (r[0], r[1], r[2], r[3])
            : null;
    }

}
