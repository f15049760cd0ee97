using System.Runtime.InteropServices;
using TextExpander.App.Native;
using TextExpander.Core;

namespace TextExpander.App.Services;

/// <summary>
/// The notification-area icon and its menu. Owns a hidden window that receives the icon's
/// callback messages; that is the only reason the window exists.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private const uint WM_TRAY = 0x8001;   // WM_APP + 1
    private const uint IconId = 1;

    // Id of the picker's hotkey, as registered with RegisterHotKey.
    private const int PickerHotkeyId = 1;

    private const int CommandOpen = 1;
    private const int CommandPause = 2;
    private const int CommandExit = 3;

    private const string ClassName = "TextExpander.TrayWindow";

    private readonly Win32.WndProc _windowProc;
    private readonly nint _instance = Win32.GetModuleHandleW(null);
    private readonly uint _taskbarCreated;
    private readonly nint _icon;
    private bool _paused;

    /// <param name="iconPath">An .ico file. LoadImage reads it with no code of our own.</param>
    public TrayIcon(string iconPath)
    {
        _windowProc = WindowProc;
        _taskbarCreated = Win32.RegisterWindowMessageW("TaskbarCreated");

        var wcx = new Win32.WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<Win32.WNDCLASSEXW>(),
            lpfnWndProc = _windowProc,
            hInstance = _instance,
            lpszClassName = ClassName,
        };
        if (Win32.RegisterClassExW(ref wcx) == 0)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError());

        Handle = Win32.CreateWindowExW(
            Win32.WS_EX_TOOLWINDOW, ClassName, "Quick Text Expander", 0x80000000u, // WS_POPUP
            0, 0, 0, 0, 0, 0, _instance, 0);
        if (Handle == 0)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError());

        _icon = Win32.LoadImageW(0, iconPath, Win32.IMAGE_ICON,
            Win32.GetSystemMetrics(Win32.SM_CXSMICON), Win32.GetSystemMetrics(Win32.SM_CYSMICON),
            Win32.LR_LOADFROMFILE);

        Notify(Win32.NIM_ADD);
    }

    /// <summary>The hidden window, and the handle the keyboard hook is installed under.</summary>
    public nint Handle { get; }

    public event EventHandler? OpenRequested;
    public event EventHandler? PauseToggled;
    public event EventHandler? ExitRequested;

    /// <summary>Raised when the picker's global hotkey is pressed.</summary>
    public event EventHandler? PickerHotkeyPressed;

    /// <summary>
    /// Registers the picker's hotkey in place of the previous one; null only removes it.
    /// False when the hotkey could not be registered.
    /// </summary>
    public bool SetPickerHotkey(Hotkey? hotkey)
    {
        Win32.UnregisterHotKey(Handle, PickerHotkeyId);
        return hotkey is not { } key || Win32.RegisterHotKey(Handle, PickerHotkeyId,
            (uint)key.Modifiers | Win32.MOD_NOREPEAT, (uint)key.VirtualKey);
    }

    /// <summary>Shows the state in the tooltip and ticks the menu's Pause entry.</summary>
    public void SetPaused(bool paused)
    {
        if (_paused == paused)
            return;

        _paused = paused;
        Notify(Win32.NIM_MODIFY);
    }

    public void Dispose()
    {
        Win32.UnregisterHotKey(Handle, PickerHotkeyId);
        Notify(Win32.NIM_DELETE);
        Win32.DestroyWindow(Handle);
        Win32.UnregisterClassW(ClassName, _instance);
        if (_icon != 0)
            Win32.DestroyIcon(_icon);
    }

    private void Notify(uint message)
    {
        var data = new Win32.NOTIFYICONDATAW
        {
            cbSize = Marshal.SizeOf<Win32.NOTIFYICONDATAW>(),
            hWnd = Handle,
            uID = IconId,
            uFlags = Win32.NIF_MESSAGE | Win32.NIF_ICON | Win32.NIF_TIP,
            uCallbackMessage = WM_TRAY,
            hIcon = _icon,
            szTip = _paused ? "Quick Text Expander (paused)" : "Quick Text Expander",
            szInfo = "",           // no balloon
            szInfoTitle = "",
        };
        Win32.Shell_NotifyIconW(message, ref data);
    }

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        try
        {
            if (message == WM_TRAY)
            {
                switch ((uint)lParam)
                {
                    // A left click opens the main window; a right click shows the menu.
                    case Win32.WM_LBUTTONUP:
                        OpenRequested?.Invoke(this, EventArgs.Empty); break;
                    case Win32.WM_RBUTTONUP:
                        ShowMenu(); break;
                }
                return 0;
            }

            // Explorer was restarted and every icon in the tray with it. Re-add ours, or it is
            // gone until the app is restarted.
            if (message == _taskbarCreated && _taskbarCreated != 0)
            {
                Notify(Win32.NIM_ADD);
                return 0;
            }

            if (message == Win32.WM_HOTKEY && wParam == PickerHotkeyId)
            {
                PickerHotkeyPressed?.Invoke(this, EventArgs.Empty);
                return 0;
            }

            // A request to close the hidden window is a request to exit.
            if (message == Win32.WM_CLOSE)
            {
                ExitRequested?.Invoke(this, EventArgs.Empty);
                return 0;
            }
        }
        catch (Exception)
        {
            // A missed click is bad. Unwinding through native code from a window procedure is worse.
        }

        return Win32.DefWindowProcW(hwnd, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        var menu = Win32.CreatePopupMenu();
        try
        {
            Win32.AppendMenuW(menu, Win32.MF_STRING, CommandOpen, "Open Quick Text Expander");
            Win32.AppendMenuW(menu, Win32.MF_STRING | (_paused ? Win32.MF_CHECKED : 0), CommandPause,
                "Pause expansion");
            Win32.AppendMenuW(menu, Win32.MF_SEPARATOR, 0, null);
            Win32.AppendMenuW(menu, Win32.MF_STRING, CommandExit, "Exit");
            Win32.SetMenuDefaultItem(menu, CommandOpen, 0);

            Win32.GetCursorPos(out var cursor);

            // The menu belongs to the notification area, and without this it refuses to close
            // when the user clicks away — Windows' long-standing quirk, not anything chosen here.
            Win32.SetForegroundWindow(Handle);

            const uint Flags = Win32.TPM_RIGHTBUTTON | Win32.TPM_RETURNCMD | Win32.TPM_NONOTIFY;
            var chosen = Win32.TrackPopupMenuEx(menu, Flags, cursor.X, cursor.Y, Handle, 0);

            // From Microsoft's Shell_NotifyIcon notes, so the menu closes properly next time.
            Win32.PostMessageW(Handle, Win32.WM_NULL, 0, 0);

            switch (chosen)
            {
                case CommandOpen: OpenRequested?.Invoke(this, EventArgs.Empty); break;
                case CommandPause: PauseToggled?.Invoke(this, EventArgs.Empty); break;
                case CommandExit: ExitRequested?.Invoke(this, EventArgs.Empty); break;
            }
        }
        finally
        {
            Win32.DestroyMenu(menu);
        }
    }
}
