#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using TextExpander.App.Native;
using TextExpander.Core;
using WinRT.Interop;
using Win32 = TextExpander.App.Native.Win32;

namespace TextExpander.App;

/// <summary>
/// The floating snippet picker: a search box over the snippet list, kept on
/// top and out of the task switcher.
/// </summary>
public sealed partial class PickerWindow : Window
{
    // Client size.
    const double ClientWidth = 420;
    const double ClientHeight = 380;

    readonly IReadOnlyList<(Snippet Snippet, string PlainText)> _snippets;
    readonly char _trigger;
    readonly TaskCompletionSource<PickerResult> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    bool _wasActive;

    /// <summary>
    /// <see cref="SearchBox"/>' text when it was last filtered, so an
    /// Enter that follows typing can make sure it acts on the right list.
    /// </summary>
    string _filteredBy = "";

    public ObservableCollection<SnippetRow> Rows { get; } = [];

    public PickerWindow(IEnumerable<Snippet> snippets, char trigger)
    {
        InitializeComponent();
        _trigger = trigger;
        _snippets = snippets
            .Select(s => (s, PlainText: HtmlText.IsHtml(s.ExpandedText)
                ? HtmlText.ToPlainText(s.ExpandedText)
                : s.ExpandedText))
            .ToList();

        Filter("");
        WindowIcon.Apply(this);

        AppWindow.IsShownInSwitchers = false;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            presenter.IsResizable = false;
        }

        Activated += OnActivated;
        Closed += (_, _) => _result.TrySetResult(
            new PickerResult(PickerOutcome.Cancelled, null));
    }

    public Task<PickerResult> ShowAsync(Windows.Graphics.PointInt32 anchor)
    {
        PopupPlacement.Place(AppWindow, anchor, ClientWidth, ClientHeight);

        Activate();
        Foreground.Take(WindowNative.GetWindowHandle(this));
        return _result.Task;
    }

    /// <summary>
    /// Fills <see cref="Rows"/> with the snippets matching <paramref name="query"/> —
    /// shortcut prefix first, then shortcut substring, then text substring.
    /// </summary>
    void Filter(string query)
    {
        _filteredBy = query;
        // A leading trigger is part of how the snippet is referred to in
        // text, not of the name; matching it too would empty a list the
        // user filtered by the name shown.
        query = query.Trim();
        if (query.Length > 0 && query[0] == _trigger)
            query = query[1..];

        Rows.Clear();
        foreach (var (snippet, _) in _snippets
            .Select(s => (s.Snippet, Rank: Rank(s.Snippet, s.PlainText, query)))
            .Where(s => s.Rank >= 0)
            .OrderBy(s => s.Rank)
            .ThenBy(s => s.Snippet.Shortcut, StringComparer.OrdinalIgnoreCase))
        {
            Rows.Add(new SnippetRow(snippet, _trigger));
        }
        NoMatches.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (Rows.Count > 0)
            SnippetList.SelectedIndex = 0;
    }

    static int Rank(Snippet snippet, string text, string query)
    {
        if (query.Length == 0 ||
            snippet.Shortcut.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            return 0;
        if (snippet.Shortcut.Contains(query, StringComparison.OrdinalIgnoreCase))
            return 1;
        return text.Contains(query, StringComparison.OrdinalIgnoreCase) ? 2 : -1;
    }

    void OnSearchChanged(object sender, TextChangedEventArgs e) =>
        Filter(SearchBox.Text);

    void OnRootLoaded(object sender, RoutedEventArgs e) => SearchBox.Focus(FocusState.Programmatic);

    void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Down or Windows.System.VirtualKey.Up when Rows.Count > 0:
                SnippetList.SelectedIndex = Math.Clamp(
                    SnippetList.SelectedIndex + (e.Key == Windows.System.VirtualKey.Down ? 1 : -1),
                    0, Rows.Count - 1);
                SnippetList.ScrollIntoView(SnippetList.SelectedItem);
                e.Handled = true;
                break;

            case Windows.System.VirtualKey.Enter:
                // Enter must act on what the box shows, even if the list has
                // not yet caught up with the last keystroke.
                if (SearchBox.Text != _filteredBy)
                    Filter(SearchBox.Text);
                if (SnippetList.SelectedItem is SnippetRow row)
                    Finish(new PickerResult(PickerOutcome.Chosen, row.Snippet));
                e.Handled = true;
                break;

            case Windows.System.VirtualKey.Escape:
                Finish(new PickerResult(PickerOutcome.Cancelled, null));
                e.Handled = true;
                break;
        }
    }

    void OnItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SnippetRow row)
            Finish(new PickerResult(PickerOutcome.Chosen, row.Snippet));
    }

    async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            _wasActive = true;
            return;
        }
        if (!_wasActive)
            return;

        await Task.Delay(250);
        Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), out var pid);
        if (!_result.Task.IsCompleted && pid != Environment.ProcessId)
            Finish(new PickerResult(PickerOutcome.Abandoned, null));
    }

    void Finish(PickerResult result)
    {
        if (_result.TrySetResult(result))
            Close();
    }
}
