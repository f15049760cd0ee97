using System.Runtime.InteropServices;
using Interop.UIAutomationClient;
using TextExpander.App.Services;

namespace TextExpander.App.Native;

/// <summary>
/// Moving the foreground between the app's popups and the window the user is typing in.
/// </summary>
internal static class Foreground
{
    // An unassigned virtual key: tapping it types nothing anywhere.
    private const ushort UnassignedKey = 0xE8;

    private static readonly TimeSpan AccessibilityTimeout = TimeSpan.FromMilliseconds(400);

    private static IUIAutomation? s_automation;

    /// <summary>
    /// Brings one of the app's own windows to the foreground while another app has it. Windows
    /// only lets the process that received the last input do that, so an unassigned key is
    /// sent first, marked so the keyboard hook lets it through.
    /// </summary>
    public static void Take(nint hwnd)
    {
        if (Win32.GetForegroundWindow() == hwnd)
        {
            return;
        }

        new InputBuilder(InputMonitor.InjectedMarker).Tap(UnassignedKey).Send();
        Win32.SetForegroundWindow(hwnd);
    }

    /// <summary>
    /// What had focus in <paramref name="window"/> and its selection, read before a popup takes
    /// the foreground. <paramref name="typed"/> is the part of the abbreviation already in the
    /// control, just before the caret; it stays there, so the saved caret is after it and the
    /// expansion's backspaces remove exactly it. Null when the window has no focused control.
    /// </summary>
    public static async Task<EditSelection?> SaveEditSelectionAsync(nint window, string typed)
    {
        var thread = Win32.GetWindowThreadProcessId(window, out _);
        var info = new Win32.GUITHREADINFO { cbSize = Marshal.SizeOf<Win32.GUITHREADINFO>() };
        var focus = Win32.GetGUIThreadInfo(thread, ref info) ? info.hwndFocus : 0;
        if (window == 0 || focus == 0)
        {
            return null;
        }

        // A provider can hang, so UI Automation runs on a worker and is given up on in time.
        (IUIAutomationElement?, IUIAutomationTextRange?) text = (null, null);
        try
        {
            text = await Task.Run(FocusedSelection).WaitAsync(AccessibilityTimeout);
        }
        catch (TimeoutException)
        {
        }

        return new EditSelection(window, focus, text.Item1, text.Item2);
    }

    /// <summary>
    /// Gives focus back to the saved control rather than to its bare window, which would put
    /// the caret at the start, and selects what was selected.
    /// </summary>
    public static void RestoreEditSelection(EditSelection selection)
    {
        if (!Win32.IsWindow(selection.Focus))
        {
            return;
        }

        // SetFocus only reaches a window of another thread while the two threads share input.
        var own = Win32.GetCurrentThreadId();
        var thread = Win32.GetWindowThreadProcessId(selection.Focus, out _);
        var attached = thread != own && Win32.AttachThreadInput(own, thread, true);
        try
        {
            Win32.SetFocus(selection.Focus);
        }
        finally
        {
            if (attached)
            {
                Win32.AttachThreadInput(own, thread, false);
            }
        }

        if (selection.Range is { } range)
        {
            try
            {
                Task.Run(() =>
                {
                    selection.Element?.SetFocus();
                    range.Select();
                }).Wait(AccessibilityTimeout);
            }
            catch (AggregateException)
            {
                // The control went away or refused; focus is back where it was all the same.
            }
        }
    }

    private static (IUIAutomationElement?, IUIAutomationTextRange?) FocusedSelection()
    {
        try
        {
            var automation = s_automation ??= new CUIAutomation8();
            var element = automation.GetFocusedElement();
            if (element?.GetCurrentPattern(10014 /*UIA_TextPatternId*/) is IUIAutomationTextPattern pattern
                && pattern.GetSelection() is { Length: > 0 } selection)
            {
                return (element, selection.GetElement(0));
            }
            return (element, null);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            return (null, null);
        }
    }
}
