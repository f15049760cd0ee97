using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.Collections.ObjectModel;
using System.Text.Json;
using TextExpander.Core;
using Win32 = TextExpander.App.Native.Win32;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace TextExpander.App;

/// <summary>
/// The window behind the tray icon: snippets and settings are edited here.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly App _app = App.Instance;
    private Snippet? _editing; // null when the editor is creating a new snippet
    private string _expansion = ""; // the snippet's text - plain text or simple HTML

    private bool _loading; // suppress change handlers while filling controls
    private Task<bool>? _editor; // the rich text editor (starts on first use)
    private Task<bool>? _richPreview; // the rendered preview (starts on first use)
    private int _expansionId; // identifies a change of the snippet's text; watermarks drop stale edits
    private int _editorShowsId = -1; // the _expansionId the editor currently shows

    // The editor page is served as a virtual HTTPS host, so it runs in a
    // regular browser security context with a proper document origin.
    private const string EditorOrigin = "https://editor.textexpander.example";

    /// <summary>The snippets, ordered by shortcut.</summary>
    public ObservableCollection<SnippetRow> Rows { get; } = [];

    public MainWindow()
    {
        InitializeComponent();
        PlaceWindow();
        ReloadRows();
        LoadSettings();
        LoadStartupStateAsync();

        // Restore (not default): unchecking persists on purpose, as an explicit choice.
        _loading = true;
        SideBySideBox.IsChecked = Data.ShowPlainTextPreview;
        _loading = false;
        ApplySideBySide();

        ((FrameworkElement)Content).ActualThemeChanged += (_, _) =>
        {
            // WebView2's dark mode only tracks our window on first load.
            if (EditorView.CoreWebView2 is { } core)
                core.Profile.PreferredColorScheme = ColorScheme;
            SendEditorColors();
            ShowExpansion(); // the preview is rendered for the current theme
        };

        // The list follows the snippets as sync brings changes in.
        _app.EnabledChanged += OnAppEnabledChanged;
        _app.SnippetsSynced += OnSnippetsSynced;

        if (_app.Sync is { } sync)
        {
            sync.StatusChanged += OnSyncStatusChanged;
            ShowSyncStatus();
        }

        Closed += (_, _) =>
        {
            _app.EnabledChanged -= OnAppEnabledChanged;
            _app.SnippetsSynced -= OnSnippetsSynced;
            if (_app.Sync is { } sync) sync.StatusChanged -= OnSyncStatusChanged;

            // These close the WebView2 processes themselves rather than
            // leaving it to the finalizer.
            RichPreview.Close();
            EditorView.Close();
        };

        // A dead expander is an error; an unavailable list shortcut a warning.
        if (_app.MonitorError is { } broken)
            ShowStatus(InfoBarSeverity.Error, "Snippets won't expand", broken);
        else if (_app.HotkeyProblem is { } hotkeyProblem)
            ShowStatus(InfoBarSeverity.Warning, "Snippet list shortcut not available", hotkeyProblem);
    }

    /// <summary>This window's Win32 handle, shared with the tray icon's dialogs.</summary>
    private IntPtr Hwnd => WindowNative.GetWindowHandle(this);

    /// <summary>
    /// Makes the existing window jump to the front - restored if it was
    /// minimized.
    /// </summary>
    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } window)
            window.Restore();

        Activate();
        Win32.SetForegroundWindow(Hwnd);
    }

    private void PlaceWindow()
    {
        Native.WindowIcon.Apply(this);
        var scale = Win32.GetDpiForWindow(Hwnd) / 96.0; // device-independent sizes, at the monitor's scale
        var size = new SizeInt32((int)(1000 * scale), (int)(880 * scale));
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.MoveAndResize(new RectInt32(
            area.X + Math.Max(0, (area.Width - size.Width) / 2),
            area.Y + Math.Max(0, (area.Height - size.Height) / 2),
            Math.Min(size.Width, area.Width),
            Math.Min(size.Height, area.Height)));
    }

    private ExpanderData Data => _app.Data;

    private void ReloadRows(Snippet? select = null)
    {
        Rows.Clear();
        foreach (var snippet in Data.Snippets.OrderBy(s => s.Shortcut, StringComparer.OrdinalIgnoreCase))
            Rows.Add(new SnippetRow(snippet, Data.Trigger));

        UpdateHint();

        if (select is not null)
            SnippetList.SelectedItem = Rows.FirstOrDefault(r => ReferenceEquals(r.Snippet, select));
        else
            CloseEditor();
    }

    private void LoadSettings()
    {
        _loading = true;
        EnabledSwitch.IsOn = Data.Enabled;
        TriggerBox.Text = Data.TriggerChar;
        ExcludedBox.Text = string.Join(", ", Data.ExcludedApps);

        var choices = Hotkey.Choices.ToList();
        if (!choices.Contains(Data.PickerHotkey))
            choices.Insert(0, Data.PickerHotkey);
        PickerHotkeyBox.ItemsSource = choices;
        PickerHotkeyBox.SelectedItem = Data.PickerHotkey;

        _loading = false;
    }

    private void UpdateHint()
    {
        var example = Rows.FirstOrDefault()?.Display ?? $"{Data.Trigger}gm";
        var picker = Hotkey.TryParse(Data.PickerHotkey, out _) ? $" Or press {Data.PickerHotkey} to pick one from the list." : "";
        HintText.Text = $"Type {Data.Trigger} followed by a shortcut in any app, e.g. {example}.{picker}";
    }

    private void OnPickerHotkeyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PickerHotkeyBox.SelectedItem is not string hotkey || hotkey == Data.PickerHotkey)
            return;

        Data.PickerHotkey = hotkey;
        if (!TrySave())
            return;

        UpdateHint();
        if (_app.HotkeyProblem is { } problem)
            ShowStatus(InfoBarSeverity.Warning, "Snippet list shortcut not available", problem);
        else
            ShowStatus(InfoBarSeverity.Success, hotkey == Hotkey.Off ? "Snippet list shortcut turned off"
                                                                : "Press " + hotkey + " in any app to pick a snippet");
    }

    // ----- enable/disable and settings ------------------------------------

    private void OnAppEnabledChanged(object? sender, EventArgs e)
    {
        // Changed elsewhere (the tray icon): mirror it without
        // firing the toggle handler.
        _loading = true;
        EnabledSwitch.IsOn = Data.Enabled;
        _loading = false;
    }

    private void OnEnabledToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading)
            _app.SetEnabled(EnabledSwitch.IsOn);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && SnippetList.SelectedItem is SnippetRow row)
            OpenEditor(row.Snippet);
    }

    /// <summary>
    /// The list follows what sync brought in; the open snippet stays
    /// selected.
    /// </summary>
    private void OnSnippetsSynced(object? sender, EventArgs e)
    {
        _loading = true;
        Rows.Clear();
        foreach (var snippet in Data.Snippets.OrderBy(s => s.Shortcut, StringComparer.OrdinalIgnoreCase))
            Rows.Add(new SnippetRow(snippet, Data.Trigger));

        SnippetList.SelectedItem = Rows.FirstOrDefault(r => ReferenceEquals(r.Snippet, _editing));
        _loading = false;

        UpdateHint();
    }

    // ----- editor ---------------------------------------------------------

    private void OnNewClicked(object sender, RoutedEventArgs e)
    {
        SnippetList.SelectedItem = null;
        OpenEditor(null);
        ShortcutBox.Focus(FocusState.Programmatic);
    }

    private void OpenEditor(Snippet? snippet)
    {
        // Returning to the same snippet keeps unsaved edits (list selected
        // twice, or a sync refreshing the list); only a different snippet
        // reloads the boxes.
        var sameSnippet = snippet is not null && ReferenceEquals(snippet, _editing);
        _editing = snippet;

        EmptyText.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Visible;
        ShortcutBox.Text = snippet?.Shortcut ?? "";
        SaveButton.Content = snippet is null ? "Create" : "Save";
        DeleteButton.Visibility = snippet is null ? Visibility.Collapsed : Visibility.Visible;

        if (sameSnippet)
            return;

        SetExpansion(snippet?.ExpandedText ?? "");
        ModeBar.SelectedItem = EditTab;
        ShowExpansion();
    }

    /// <summary>Replaces the snippet's text; watermarks any sends still in flight.</summary>
    private void SetExpansion(string text)
    {
        _expansion = text;
        _expansionId++;
    }

    private void OnModeChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args) => ShowExpansion();

    /// <summary>
    /// Shows the snippet's text in the editor or the preview, following
    /// the "Edit expansion / Preview" tabs.
    /// </summary>
    private void ShowExpansion()
    {
        var preview = ModeBar.SelectedItem == PreviewTab;
        PreviewPanel.Visibility = preview ? Visibility.Visible : Visibility.Collapsed;
        EditPanel.Visibility = preview ? Visibility.Collapsed : Visibility.Visible;
        SideBySideBox.Visibility = preview ? Visibility.Visible : Visibility.Collapsed;

        UpdateConvertButton();

        if (Editor.Visibility != Visibility.Visible)
            return;

        if (preview)
            _ = RenderPreviewAsync();
        else
            // The editor starts on first use and shows the snippet once ready.
            _ = ShowInEditorAsync();
    }

    private void OnExpansionTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only the fallback box is ever edited - web content never raises this.
        if (ExpansionBox.Visibility == Visibility.Visible)
            _expansion = ExpansionBox.Text.ReplaceLineEndings("\n");
        UpdateConvertButton();
    }

    private void UpdateConvertButton() =>
        ConvertButton.Visibility = HtmlText.IsHtml(_expansion) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Loads the snippet's text into the rich text editor, or into the
    /// plain box when the editor can't start.
    /// </summary>
    private async Task ShowInEditorAsync()
    {
        if (!await (_editor ??= InitializeEditorAsync()))
        {
            EditorView.Visibility = Visibility.Collapsed;
            if (_editorShowsId != _expansionId) ExpansionBox.Text = _expansion;
            ExpansionBox.Visibility = Visibility.Visible;
            _editorShowsId = _expansionId; // the box now shows this snippet
            return;
        }

        if (_editorShowsId == _expansionId)
            return; // already loaded (ready arriving after the tab switch)

        _editorShowsId = _expansionId;
        var load = JsonSerializer.Serialize(new EditorLoad("load", _expansion, _expansionId),
                                            EditorJson.Default.EditorLoad);
        EditorView.CoreWebView2.PostWebMessageAsJson(load);
    }

    private async Task<bool> InitializeEditorAsync()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Editor");
        try
        {
            if (!File.Exists(Path.Combine(folder, "editor-host.html")))
                throw new FileNotFoundException("The editor page is missing from the app's Editor folder.");

            await EditorView.EnsureCoreWebView2Async();
            var core = EditorView.CoreWebView2;

            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // Match the app's colour theme: the page renders its native
            // widgets from this.
            core.Profile.PreferredColorScheme = ColorScheme;

            core.SetVirtualHostNameToFolderMapping(new Uri(EditorOrigin).Host, folder,
                                                   CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith(EditorOrigin + "/", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.ProcessFailed += (_, e) =>
            {
                // A crashed or hung page is reloaded.
                if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
                                        or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    core.Reload();
            };
            core.WebMessageReceived += (_, e) => OnEditorMessage(e.WebMessageAsJson);

            // The page sends "ready" as its script starts.
            _editorPageReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            core.Navigate($"{EditorOrigin}/editor-host.html");
            await _editorPageReady.Task.WaitAsync(TimeSpan.FromSeconds(20));
            SendEditorColors();
            _ = SendEditorFontsAsync(); // the editor's font list - arrives when enumerated
            return true;
        }
        catch (Exception ex)
        {
            ShowStatus(InfoBarSeverity.Warning, "Rich text editor not available",
                       "Editing the snippet's source instead. The editor needs the Microsoft Edge WebView2 Runtime. (" + ex.Message + ")");
            return false;
        }
    }

    /// <summary>"ready" signals the page's script has started listening.</summary>
    private TaskCompletionSource? _editorPageReady;

    private void OnEditorMessage(string json)
    {
        EditorMessage? message;
        try { message = JsonSerializer.Deserialize(json, EditorJson.Default.EditorMessage); }
        catch (JsonException) { return; } // a malformed message is dropped, not fatal
        if (message is null) return;

        switch (message.Type)
        {
            case "ready":
                // The first one completes the start-up; a later one means the
                // page reloaded and lost what it was sent.
                if (_editorPageReady?.TrySetResult() != false) break;
                _editorShowsId = -1;
                SendEditorColors();
                _ = SendEditorFontsAsync();
                if (EditPanel.Visibility == Visibility.Visible) // the editor is showing - reload this snippet
                    _ = ShowInEditorAsync();
                break;
            case "change" when message.Id == _expansionId:
                _expansion = message.Plain ?? message.Html ?? "";
                UpdateConvertButton();
                break;
            case "save":
                OnSaveClicked(this, new RoutedEventArgs());
                break;
        }
    }

    private void SendEditorColors()
    {
        var core = EditorView.CoreWebView2;
        if (core is null || _editorPageReady?.Task.IsCompleted != true)
            return;

        var (accent, accentText) = ThemeColors.Accent(((FrameworkElement)Content).ActualTheme == ElementTheme.Dark);
        core.PostWebMessageAsJson(JsonSerializer.Serialize(
            new EditorColors("colors", accent, accentText), EditorJson.Default.EditorColors));
    }

    /// <summary>
    /// The installed fonts for the editor's font picker.
    /// </summary>
    private async Task SendEditorFontsAsync()
    {
        var fonts = await Native.SystemFonts.GetAsync();
        if (EditorView.CoreWebView2 is not { } core || fonts.Length == 0)
            return;

        core.PostWebMessageAsJson(JsonSerializer.Serialize(
            new EditorFonts("fonts", fonts), EditorJson.Default.EditorFonts));
    }

    private CoreWebView2PreferredColorScheme ColorScheme => ((FrameworkElement)Content).ActualTheme == ElementTheme.Dark
        ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;

    private void OnSideBySideChanged(object sender, RoutedEventArgs e)
    {
        ApplySideBySide();
        if (_loading)
            return;
        Data.ShowPlainTextPreview = SideBySideBox.IsChecked == true;
        TrySave();
    }

    private void ApplySideBySide()
    {
        var on = SideBySideBox.IsChecked == true;
        PlainColumn.Width = on ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        PreviewPanel.ColumnSpacing = on ? 12 : 0;
        PlainPreview.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        PlainCaption.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        RichCaption.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RenderPreviewAsync()
    {
        var expansion = _expansion;

        // The plain text column shows what the snippet expands to as plain text.
        PlainPreview.Text = HtmlText.IsHtml(expansion) ? HtmlText.ToPlainText(expansion) : expansion;

        if (!await (_richPreview ??= InitializeRichPreviewAsync()))
            return; // the plain-text preview above still shows

        var dark = ((FrameworkElement)Content).ActualTheme == ElementTheme.Dark;
        RichPreview.NavigateToString(PreviewDocument.Build(expansion, dark));
    }

    private async Task<bool> InitializeRichPreviewAsync()
    {
        try
        {
            await RichPreview.EnsureCoreWebView2Async();
            var core = RichPreview.CoreWebView2;

            core.Settings.IsScriptEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // Only the preview document itself may load; links and new
            // windows are blocked.
            core.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                    && e.Uri != "about:blank")
                    e.Cancel = true;
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;

            return true;
        }
        catch (Exception ex)
        {
            // The plain-text preview above still works.
            RichPreview.Visibility = Visibility.Collapsed;
            RichPreviewError.Text = "The rich preview needs the Microsoft Edge WebView2 Runtime. (" + ex.Message + ")";
            RichPreviewError.Visibility = Visibility.Visible;
            return false;
        }
    }

    /// <summary>Hides the editor; nothing is being edited.</summary>
    private void CloseEditor()
    {
        _editing = null;
        Editor.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Visible;
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var shortcut = ShortcutBox.Text.Trim();
        var problem = SnippetRules.Check(shortcut, Data.Trigger, Data.Snippets, _editing);
        if (problem != ShortcutProblem.None)
        {
            ShowStatus(InfoBarSeverity.Warning, "Check the shortcut", Describe(problem, shortcut));
            return;
        }

        var expansion = _expansion;
        if (expansion.Length == 0)
        {
            ShowStatus(InfoBarSeverity.Warning, "Add the text", "Enter what the shortcut should expand to.");
            return;
        }

        // A new snippet is added only when saved - a half-filled one never
        // lands in the list.
        var snippet = _editing;
        if (snippet is null)
        {
            snippet = new Snippet { CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            Data.Snippets.Add(snippet);
        }
        else if (!Data.Snippets.Contains(snippet)) // deleted while it was being edited
            Data.Snippets.Add(snippet);

        snippet.Shortcut = shortcut;
        snippet.ExpandedText = expansion;

        if (!TrySave())
            return;

        ReloadRows(snippet);
        ShowStatus(InfoBarSeverity.Success, $"Saved {Data.Trigger}{shortcut}");
    }

    private void OnDeleteFlyoutOpening(object sender, object e)
    {
        // Names the snippet by its saved shortcut.
        DeletePrompt.Text = _editing is null ? "" : $"Delete {Data.Trigger}{_editing.Shortcut}?";
    }

    private void OnDeleteConfirmed(object sender, RoutedEventArgs e)
    {
        DeleteFlyout.Hide();
        if (_editing is null)
            return;

        var shortcut = Data.Trigger + _editing.Shortcut;
        Data.Snippets.Remove(_editing);

        if (!TrySave())
            return;

        ReloadRows();
        ShowStatus(InfoBarSeverity.Informational, "Deleted " + shortcut);
    }

    private void OnConvertToPlainClicked(object sender, RoutedEventArgs e)
    {
        SetExpansion(HtmlText.ToPlainText(_expansion));
        ShowExpansion();
    }

    private async void OnImportClicked(object sender, RoutedEventArgs e)
    {
        // Imports snippets from a JSON export file the user picks.
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        };
        picker.FileTypeFilter.Add(".json");
        InitializeWithWindow.Initialize(picker, Hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file is null)
            return;

        try
        {
            var result = SnippetImporter.Import(await File.ReadAllTextAsync(file.Path), Data);
            if (!TrySave())
                return;

            ReloadRows();
            LoadSettings(); // a changed trigger shows in the settings box
            ShowStatus(InfoBarSeverity.Success, "Snippets imported", Describe(result));
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            ShowStatus(InfoBarSeverity.Error, "Couldn't import that file", ex.Message);
        }
    }

    // ----- settings -------------------------------------------------------

    private void OnTriggerLostFocus(object sender, RoutedEventArgs e)
    {
        var value = TriggerBox.Text;
        if (value == Data.TriggerChar) return;

        if (!SnippetRules.IsValidTrigger(value))
        {
            TriggerBox.Text = Data.TriggerChar;
            ShowStatus(InfoBarSeverity.Warning, "Trigger not changed", "The trigger must be a single character other than a space.");
            return;
        }

        var conflict = Data.Snippets.FirstOrDefault(s => s.Shortcut.Contains(value[0]));
        if (conflict is not null)
        {
            TriggerBox.Text = Data.TriggerChar;
            ShowStatus(InfoBarSeverity.Warning, "Trigger not changed",
                $"The shortcut \"{conflict.Shortcut}\" contains {value}, so it could never be typed.");
            return;
        }

        Data.TriggerChar = value;
        if (!TrySave())
            return;

        // Recognition changes and the displayed shortcuts follow.
        foreach (var row in Rows)
            row.Refresh(Data.Trigger);
        UpdateHint();
        ShowStatus(InfoBarSeverity.Success, "Trigger changed to " + value);
    }

    private void OnExcludedLostFocus(object sender, RoutedEventArgs e)
    {
        var normalized = ExcludedBox.Text
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        ExcludedBox.Text = string.Join(", ", normalized);
        if (normalized.SequenceEqual(Data.ExcludedApps, StringComparer.OrdinalIgnoreCase))
            return;

        Data.ExcludedApps = normalized;
        if (!TrySave())
            return;

        ShowStatus(InfoBarSeverity.Success, normalized.Count == 0 ? "Snippets expand in every app"
                                                                  : "Snippets won't expand in " + ExcludedBox.Text);
    }

    /// <summary>
    /// The switch mirrors the startup registration; it is disabled when
    /// the app can't change it.
    /// </summary>
    private async Task LoadStartupStateAsync()
    {
        var (starts, changeable) = await Services.StartupRegistration.GetAsync();

        _loading = true;
        StartupSwitch.IsOn = starts;
        StartupSwitch.IsEnabled = changeable;
        _loading = false;
    }

    private async void OnStartupToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;

        if (!await Services.StartupRegistration.SetAsync(StartupSwitch.IsOn))
            ShowStatus(InfoBarSeverity.Warning, "Turned off in Windows Settings",
                       "Turn Quick Text Expander on in Settings > Apps > Startup.");

        await LoadStartupStateAsync(); // show what Windows actually recorded
    }

    /// <summary>Sync state, refreshed as sign-in, sync runs and failures happen.</summary>
    private void OnSyncStatusChanged(object? sender, EventArgs e) => ShowSyncStatus();

    /// <summary>Refreshes the sync details each time their flyout opens.</summary>
    private void OnSyncFlyoutOpening(object sender, object e) => ShowSyncStatus();

    private string? _shownSyncError;

    private void ShowSyncStatus()
    {
        if (_app.Sync is not { } sync)
            return;

        var state = sync.Status;
        var signedIn = state.Email is not null;

        SyncSignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SyncSignInText.Text = state.SigningIn ? "Finish signing in in your browser" : "Sign in to sync";

        SyncButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SyncIcon.Glyph = state.Error is null ? "\uE895" : "\uE7BA";
        SyncButtonText.Text = state.Syncing ? "Syncing…"
            : state.Error is null ? "Synced" : "Sync problem";

        SyncAccountText.Text = state.Email ?? "";
        SyncStatusText.Text = state switch
        {
            { Syncing: true } => "Syncing…",
            { Error: { } error } => "Couldn't sync: " + error,
            { LastSynced: { } time } => "Synced " + Ago(time),
            _ => "Not synced yet"
        };
        SyncNowButton.IsEnabled = !state.Syncing;

        if (Services.SyncConfig.WebAppUrl.Length > 0 && Uri.TryCreate(Services.SyncConfig.WebAppUrl, UriKind.Absolute, out var uri))
        {
            WebAppLink.NavigateUri = uri;
            WebAppLink.Visibility = Visibility.Visible;
        }

        // While signed out, a new failure is announced once in the status bar.
        if (!signedIn && !state.SigningIn && state.Error is not null && state.Error != _shownSyncError)
            ShowStatus(InfoBarSeverity.Warning, "Sync", state.Error);
        _shownSyncError = state.Error;
    }

    private static string Ago(DateTimeOffset time)
    {
        var span = DateTimeOffset.Now - time;
        return span.TotalSeconds < 45 ? "just now"
            : span.TotalMinutes < 60 ? Math.Max(1, (int)Math.Round(span.TotalMinutes)) + " min ago"
            : span.TotalHours < 24 ? (int)Math.Round(span.TotalHours) + " h ago"
            : "on " + time.ToString("g");
    }

    private void OnSyncSignInClicked(object sender, RoutedEventArgs e) => _app.Sync?.SignInAsync();
    private void OnSyncNowClicked(object sender, RoutedEventArgs e) => _app.Sync?.SyncAsync();

    private async void OnSyncSignOutClicked(object sender, RoutedEventArgs e)
    {
        SyncButton.Flyout.Hide();
        if (_app.Sync is not { } sync)
            return;

        await sync.SignOutAsync();
        ShowStatus(InfoBarSeverity.Informational, "Signed out", "Your snippets stay on this PC. Signing in again syncs them with that account.");
    }

    /// <summary>Returns false - after telling the user why - when the file can't be written.</summary>
    private bool TrySave()
    {
        try
        {
            _app.SaveData();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus(InfoBarSeverity.Error, "Couldn't save your snippets", ex.Message);
            return false;
        }
    }

    private void ShowStatus(InfoBarSeverity severity, string title, string message = "")
    {
        Status.Severity = severity;
        Status.Title = title;
        Status.Message = message;
        Status.IsOpen = true;
    }

    private string Describe(ShortcutProblem problem, string shortcut) => problem switch
    {
        ShortcutProblem.Empty => "Enter a shortcut.",
        ShortcutProblem.HasWhitespace => "Shortcuts can't contain spaces.",
        ShortcutProblem.HasTrigger => $"Shortcuts can't contain the trigger character {Data.Trigger}.",
        ShortcutProblem.TooLong => $"Shortcuts can be at most {SnippetRules.MaxShortcutLength} characters.",
        ShortcutProblem.Duplicate => $"{Data.Trigger}{shortcut} is already used by another snippet.",
        _ => "",
    };

    private static string Describe(ImportResult result)
    {
        var parts = new List<string>();
        if (result.Added > 0) parts.Add($"{result.Added} added");
        if (result.Updated > 0) parts.Add($"{result.Updated} updated");
        if (result.Unchanged > 0) parts.Add($"{result.Unchanged} already up to date");
        if (result.Skipped > 0) parts.Add($"{result.Skipped} skipped (missing text or unusable shortcut)");
        var summary = parts.Count == 0 ? "The file had no snippets." : string.Join(", ", parts) + ".";

        return result.TriggerChar is null ? summary
            : summary + " Trigger set to " + result.TriggerChar + " to match the extension.";
    }
}
