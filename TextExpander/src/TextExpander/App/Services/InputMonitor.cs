using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using TextExpander.App.Native;
using TextExpander.Core;
using static TextExpander.App.Native.Win32;

namespace TextExpander.App.Services;

/// <summary>
/// Watches every keystroke system-wide and raises <see cref="MatchFound" /> on its own thread
/// whenever the typed text completes a snippet's trigger.
/// </summary>
/// <remarks>
/// A hook callback runs on the installing thread, which therefore needs a message loop; hence a
/// dedicated thread rather than the UI one or a threadpool hop per keystroke.
/// </remarks>
sealed class InputMonitor : IDisposable
{
    /// <summary>Posted once an expansion is done; releases the keystrokes held meanwhile.</summary>
    private const uint WM_END_EXPANSION = 0x8001;

    /// <summary>Posted to push the hold's limit out; the wParam is the new limit in milliseconds.</summary>
    private const uint WM_EXTEND_HOLD = 0x8002;

    /// <summary>Longest the hook holds back keystrokes for, unless the hold is extended.</summary>
    private const long MaxHoldMilliseconds = 2000;

    /// <summary>Tags the keystrokes the expansion types, so the hook lets them pass unchecked.</summary>
    public const nuint InjectedMarker = 0x54455850;

    /// <summary>Tags the held keystrokes that are replayed once a hold ends.</summary>
    private const nuint ReplayMarker = 0x54455852;

    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_KEYUP = 0x0101;
    private const uint WM_SYSKEYUP = 0x0105;
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const uint WM_RBUTTONDOWN = 0x0204;
    private const uint WM_MBUTTONDOWN = 0x0207;
    private const uint WM_XBUTTONDOWN = 0x020B;
    private const uint LLKHF_EXTENDED = 0x01;
    private const uint LLKHF_INJECTED = 0x10;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x1;
    private const uint KEYEVENTF_KEYUP = 0x2;
    private const uint KEYEVENTF_UNICODE = 0x4;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const int VK_BACK = 0x08;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_CAPITAL = 0x14;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const int VK_NUMLOCK = 0x90;
    private const int VK_SCROLL = 0x91;
    private const int VK_LSHIFT = 0xA0;
    private const int VK_RSHIFT = 0xA1;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;
    private const int VK_LMENU = 0xA4;
    private const int VK_RMENU = 0xA5;
    private const int VK_PACKET = 0xE7;
    private const byte KeyDownBit = 0x80;

    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private readonly WinEventProc _foregroundProc;
    private readonly SnippetMatcher _matcher = new();
    private readonly uint _ownProcessId = (uint)Environment.ProcessId;
    private readonly byte[] _keyState = new byte[256];
    private readonly char[] _chars = new char[8];

    private readonly List<HeldKey> _held = [];

    private Thread? _thread;
    private uint _threadId;
    private volatile bool _enabled = true;
    private volatile HashSet<string> _excludedApps = new(StringComparer.OrdinalIgnoreCase);
    private nint _keyboardHook;
    private nint _mouseHook;
    private nint _foregroundHook;
    private volatile bool _resetRequested;

    // Whether the foreground window is one of our own, and which process owns it.
    private bool _foregroundIsOwn;
    private string _foregroundProcess = "";

    // The key that completed a trigger is swallowed by the hook, and so is its key-up.
    private uint _swallowKeyUp;

    // Between an expansion and its end, every keystroke is held back rather than delivered out
    // of order. The hold gives up after a couple of seconds so an expansion that never ends
    // can't wedge the keyboard.
    private bool _holding;
    private long _holdingSince;
    private long _holdLimit = MaxHoldMilliseconds;

    /// <summary>
    /// Raised on the hook thread when a snippet's trigger is typed. The caller is expected to
    /// marshal onto the UI thread before touching UI. The <see cref="int" /> is how many text
    /// elements of the typed trigger have already reached the target and need removing.
    /// </summary>
    public event Action<SnippetMatch, int>? MatchFound;

    public InputMonitor()
    {
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
        _foregroundProc = OnForegroundChanged;
    }

    /// <summary>Installs the hooks on a dedicated thread and starts reporting matches.</summary>
    public void Start()
    {
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();

        _thread = new Thread(() =>
        {
            // Hooks are installed and removed on the same thread that pumps messages for them.
            try
            {
                InstallHooks();
            }
            catch (Exception e)
            {
                failure = e;
                return;
            }
            finally
            {
                ready.Set();
            }

            RunMessageLoop();
            RemoveHooks();
        })
        {
            IsBackground = true,
            Name = "Keyboard hook",
            Priority = ThreadPriority.AboveNormal
        };

        _thread.Start();
        ready.Wait();

        if (failure is not null)
        {
            throw failure;
        }
    }

    /// <summary>Applies the snippet data the engine wrote out; takes effect on the next key press.</summary>
    public void Configure(ExpanderData data)
    {
        _matcher.Configure(data.Trigger, data.Snippets);
        _excludedApps = new HashSet<string>(data.ExcludedApps, StringComparer.OrdinalIgnoreCase);
        _enabled = data.Enabled;
        _resetRequested = true;
    }

    /// <summary>Called once the expansion is in; releases the keystrokes typed meanwhile.</summary>
    public void EndExpansion()
    {
        if (_threadId != 0)
        {
            _ = PostThreadMessageW(_threadId, WM_END_EXPANSION, 0, 0);
        }
    }

    /// <summary>Pushes the hold's limit out for an expansion that takes longer.</summary>
    /// <param name="limit">Measured from when the signal is processed, not from now.</param>
    public void ExtendHold(TimeSpan limit)
    {
        if (_threadId != 0)
        {
            _ = PostThreadMessageW(_threadId, WM_EXTEND_HOLD, (nint)limit.TotalMilliseconds, 0);
        }
    }

    public void Dispose()
    {
        if (_thread is null)
        {
            return;
        }

        _ = PostThreadMessageW(_threadId, WM_QUIT, 0, 0);
        _ = _thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    private void InstallHooks()
    {
        _threadId = GetCurrentThreadId();
        var module = GetModuleHandleW(null);

        _keyboardHook = SetWindowsHookExW(WH_KEYBOARD_LL, _keyboardProc, module, 0);
        if (_keyboardHook == 0)
        {
            throw new InvalidOperationException(
                "Windows didn't allow the keyboard hook: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
        }

        _mouseHook = SetWindowsHookExW(WH_MOUSE_LL, _mouseProc, module, 0);
        _foregroundHook = SetWinEventHook(
            EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _foregroundProc, 0, 0, 0);

        UpdateForeground(GetForegroundWindow());
    }

    private void RemoveHooks()
    {
        if (_foregroundHook != 0)
        {
            _ = UnhookWinEvent(_foregroundHook);
        }

        if (_mouseHook != 0)
        {
            _ = UnhookWindowsHookEx(_mouseHook);
        }

        if (_keyboardHook != 0)
        {
            _ = UnhookWindowsHookEx(_keyboardHook);
        }
    }

    private void RunMessageLoop()
    {
        // Hooks are delivered to this thread as messages, so it has to keep pumping while it waits.
        while (GetMessageW(out var message, 0, 0, 0) > 0)
        {
            if (message.hwnd == 0 && message.message == WM_END_EXPANSION)
            {
                StopHolding();
                continue;
            }

            if (message.hwnd == 0 && message.message == WM_EXTEND_HOLD)
            {
                if (_holding)
                {
                    _holdLimit = (long)message.wParam;
                    _holdingSince = Environment.TickCount64;
                }

                continue;
            }

            _ = TranslateMessage(in message);
            _ = DispatchMessageW(in message);
        }
    }

    private unsafe nint OnKeyboard(int nCode, nint wParam, nint lParam)
    {
        try
        {
            if (nCode >= 0 && HandleKey((uint)wParam, *(KBDLLHOOKSTRUCT*)lParam))
            {
                return 1; // non-zero swallows the keystroke
            }
        }
        catch (Exception)
        {
            // Never let an exception unwind into the OS hook chain.
        }

        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    /// <returns>Whether the keystroke is one of ours and shouldn't reach the rest of the system.</returns>
    private bool HandleKey(uint message, KBDLLHOOKSTRUCT key)
    {
        if ((key.flags & LLKHF_INJECTED) != 0 && key.dwExtraInfo == InjectedMarker)
        {
            return false; // the expansion typing itself back in — never ours to check
        }

        var up = message is WM_KEYUP or WM_SYSKEYUP;

        // The key-up of the key that completed a trigger goes the same way as its key-down.
        if (up && key.vkCode == _swallowKeyUp)
        {
            _swallowKeyUp = 0;
            return true;
        }

        if (_holding)
        {
            if (_foregroundIsOwn)
            {
                // Our own windows get their keystrokes straight away.
                return false;
            }

            if (Environment.TickCount64 - _holdingSince < _holdLimit)
            {
                // The expansion is still typing; keep this keystroke until it is done.
                _held.Add(new HeldKey(key, up));
                return true;
            }

            StopHolding();
        }

        // Key-ups and modifiers type nothing, and must not reset the trigger.
        if (up || IsModifier(key.vkCode))
        {
            return false;
        }

        if (_resetRequested)
        {
            _resetRequested = false;
            _matcher.Reset();
        }

        if (!_enabled || _foregroundIsOwn || _excludedApps.Contains(_foregroundProcess) || IsKeyDown(VK_LWIN) || IsKeyDown(VK_RWIN))
        {
            _matcher.Reset();
            return false;
        }

        // Ctrl+Backspace deletes a word, and the hook can't follow which word that is.
        if (key.vkCode == VK_BACK)
        {
            if (IsKeyDown(VK_CONTROL))
            {
                _matcher.Reset();
            }
            else
            {
                _matcher.Backspace();
            }

            return false;
        }

        if (Translate(key) is not { } text)
        {
            return false; // a dead key; the next keystroke might be the one that makes it whole
        }

        if (text.Length == 0)
        {
            _matcher.Reset();
            return false;
        }

        var match = _matcher.Feed(text);
        if (match is null)
        {
            return false;
        }

        _matcher.Reset();
        _swallowKeyUp = key.vkCode;

        // Hold the user's next keystrokes until the expansion has typed its text, so they can't
        // land in the middle of it.
        _holding = true;
        _holdingSince = Environment.TickCount64;
        var overwrite = TextElements(match.TypedText) - TextElements(text);
        MatchFound?.Invoke(match, overwrite);
        return true;
    }

    /// <summary>The text the keystroke would type, or null if it would type nothing at all.</summary>
    private string? Translate(KBDLLHOOKSTRUCT key)
    {
        if (key.vkCode == VK_PACKET)
        {
            // A character typed through KEYEVENTF_UNICODE; the scan code is the character itself.
            return ((char)key.scanCode).ToString();
        }

        Array.Clear(_keyState);

        // This thread's own keyboard state isn't kept up to date for a low-level hook, so the
        // modifiers are built by hand from what can be asked at this moment.
        if (IsKeyDown(VK_SHIFT))
        {
            _keyState[VK_SHIFT] = KeyDownBit;
        }

        if (IsKeyDown(VK_CONTROL))
        {
            _keyState[VK_CONTROL] = KeyDownBit;
        }

        if (IsKeyDown(VK_MENU))
        {
            _keyState[VK_MENU] = KeyDownBit;
        }

        if ((GetKeyState(VK_CAPITAL) & 1) != 0)
        {
            _keyState[VK_CAPITAL] = 1;
        }

        // The keyboard layout belongs to whatever thread owns the foreground window.
        var thread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var length = ToUnicodeEx(
            key.vkCode, key.scanCode, _keyState, _chars, _chars.Length, 0x4u, GetKeyboardLayout(thread));

        return length < 0 ? null : new string(_chars, 0, length);
    }

    /// <summary>Ends the hold and replays the keystrokes held meanwhile, in the order they arrived.</summary>
    private void StopHolding()
    {
        if (!_holding)
        {
            return;
        }

        _holding = false;
        _holdLimit = MaxHoldMilliseconds;
        _matcher.Reset();

        if (_held.Count == 0)
        {
            return;
        }

        var input = new InputBuilder(ReplayMarker);
        foreach (var (key, up) in _held)
        {
            var flags = up ? KEYEVENTF_KEYUP : 0u;

            if (key.vkCode == VK_PACKET)
            {
                input.Raw(0, (ushort)key.scanCode, flags | KEYEVENTF_UNICODE);
            }
            else
            {
                if ((key.flags & LLKHF_EXTENDED) != 0)
                {
                    flags |= KEYEVENTF_EXTENDEDKEY;
                }

                input.Raw((ushort)key.vkCode, (ushort)key.scanCode, flags);
            }
        }

        _held.Clear();
        _ = input.Send();
    }

    private nint OnMouse(int nCode, nint wParam, nint lParam)
    {
        // A click may move the caret, so the typed text no longer leads up to it.
        if (nCode >= 0)
        {
            switch ((uint)wParam)
            {
                case WM_LBUTTONDOWN:
                case WM_RBUTTONDOWN:
                case WM_MBUTTONDOWN:
                case WM_XBUTTONDOWN:
                    _matcher.Reset();
                    break;
            }
        }

        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Required by the WINEVENTPROC signature.")]
    private void OnForegroundChanged(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        _matcher.Reset(); // text typed elsewhere shouldn't trigger in the new window
        UpdateForeground(hwnd);
    }

    private void UpdateForeground(nint hwnd)
    {
        _ = GetWindowThreadProcessId(hwnd, out var processId);
        _foregroundIsOwn = processId == _ownProcessId;
        _foregroundProcess = processId == 0 ? "" : GetProcessName(processId);
    }

    private static string GetProcessName(uint processId)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == 0)
        {
            return "";
        }

        try
        {
            var buffer = new char[1024];
            var length = (uint)buffer.Length;
            return QueryFullProcessImageNameW(process, 0, buffer, ref length)
                ? Path.GetFileName(new string(buffer, 0, (int)length))
                : "";
        }
        finally
        {
            _ = CloseHandle(process);
        }
    }

    private static bool IsModifier(uint vk) => vk is VK_SHIFT or VK_CONTROL or VK_MENU or VK_CAPITAL or VK_LWIN or VK_RWIN
        or VK_NUMLOCK or VK_SCROLL or VK_LSHIFT or VK_RSHIFT or VK_LCONTROL or VK_RCONTROL or VK_LMENU or VK_RMENU;

    private readonly record struct HeldKey(KBDLLHOOKSTRUCT Key, bool Up);

    private static int TextElements(string text) => new StringInfo(text).LengthInTextElements;
}
