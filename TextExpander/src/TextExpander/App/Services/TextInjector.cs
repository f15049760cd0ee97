using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using TextExpander.App.Native;
using TextExpander.App.Services;
using TextExpander.Core;
using Windows.Graphics;

namespace TextExpander.App.Services;

/// <summary>
/// Turns a matched abbreviation into inserted text: delete what was typed, put the result on the
/// clipboard, paste it, and put back whatever the user had copied before.
/// </summary>
/// <param name="clipboardOwner">Window that owns the clipboard while it is borrowed.</param>
/// <param name="askForValues">
/// Asks the user for the placeholder values of a snippet, in a popup opened beside the given point.
/// </param>
internal sealed class TextInjector(InputMonitor monitor, nint clipboardOwner,
    Func<Snippet, PointInt32, Task<FillInResult>> askForValues)
{
    // How long to leave the borrowed clipboard in place. The paste is synchronous from this
    // process's point of view, but the target app reads the clipboard in its own message-loop
    // idle time — a beat after that. Restoring the clipboard any sooner hands it back the
    // user's text instead of the snippet.
    //
    // 400 ms, not less: when the target is busy (a browser mid-download, a heavy editor) its
    // idle loop does not run for hundreds of milliseconds, and a shorter settle lands in that
    // gap — the paste then returns the user's own clipboard, with no error anywhere to catch
    // it.
    private const int PasteSettleMilliseconds = 400;

    // Everything an expansion does is a single ordered sequence of keystrokes and a clipboard
    // round trip; two of them running at once would interleave each other's synthetic input
    // and strand placeholders or lose the user's clipboard. So expansions run one at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Types the given snippet over what the user already typed.</summary>
    public async Task ExpandAsync(SnippetMatch match, int alreadyTyped)
    {
        await _gate.WaitAsync();
        try
        {
            Injection? injection = null;
            try
            {
                var text = match.Snippet.ExpandedText;
                if (Placeholders.HasAny(text))
                {
                    // Placeholders ask the user what they want first, and only then type anything.

                    // Captured before the dialog appears, while the app being typed into still has
                    // focus; the dialog takes the foreground and returning to a bare HWND puts the
                    // caret back at 0,0 instead of in the control that had it.
                    var target = Win32.GetForegroundWindow();
                    var selection = await Foreground.SaveEditSelectionAsync(target, TypedPart(match, alreadyTyped));
                    var anchor = await Caret.LocateAsync(target); // the popup opens beside the caret
                    monitor.ExtendHold(TimeSpan.FromMinutes(30));

                    // Let go of the modifiers before the dialog can open: a modifier still held
                    // from the trigger must not change what the dialog's keys mean.
                    var releaseInput = new InputBuilder(InputMonitor.InjectedMarker);
                    ReleaseModifiers(releaseInput);
                    releaseInput.Send();
                    var (outcome, final) = await FillInAsync(match.Snippet, target, anchor, selection);
                    if (final is null)
                    {
                        // The abbreviation is given back only when the dialog was cancelled or
                        // focus is back in the window it came from — sending it anywhere else
                        // would corrupt whatever is there.
                        if (outcome == FillInOutcome.Cancelled || Win32.GetForegroundWindow() == target)
                            GiveBackLastKeystroke(match, alreadyTyped);

                        return; // cancelled, or nothing to show the dialog on
                    }

                    text = final;
                }

                injection = await InjectAsync(text, alreadyTyped);
                if (!injection.Done)
                    GiveBackLastKeystroke(match, alreadyTyped);
            }
            finally
            {
                monitor.EndExpansion();
            }

            await RestoreClipboardAsync(injection);
        }
        catch (Exception)
        {
            // A failed expansion must not take the keyboard handling down with it.
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Types a snippet the user picked, at the caret left where they were working.</summary>
    public async Task InsertAsync(Snippet snippet, nint target, PointInt32 anchor,
        EditSelection? selection)
    {
        await _gate.WaitAsync();
        try
        {
            var text = snippet.ExpandedText;
            if (Placeholders.HasAny(text))
            {
                var (_, final) = await FillInAsync(snippet, target, anchor, selection);
                if (final is null)
                    return;   // cancelled: nothing typed, nothing to clean up

                text = final;
            }
            else
            {
                await ReturnFocusAsync(target, selection);
            }

            var injection = await InjectAsync(text, 0);
            await RestoreClipboardAsync(injection);
        }
        catch (Exception)
        {
            // A failed insert must not take the picker down with it.
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Hands keyboard focus back to the app the user was typing in and puts its selection
    /// back where they left it.
    /// </summary>
    /// <remarks>
    /// Waits up to a quarter second for the window to come to the foreground, and a moment
    /// more for its activation to settle, before the selection is put back.
    /// </remarks>
    public static async Task ReturnFocusAsync(nint target, EditSelection? selection)
    {
        Win32.SetForegroundWindow(target);
        for (var i = 0; i < 25 && Win32.GetForegroundWindow() != target; i++)
            await Task.Delay(10);
        await Task.Delay(60);
        if (selection is not null)
            Foreground.RestoreEditSelection(selection.Value);
    }

    /// <summary>
    /// The part of the abbreviation that already reached the app, which the snippet replaces.
    /// </summary>
    private static string TypedPart(SnippetMatch match, int alreadyTyped) =>
        alreadyTyped == 0
            ? ""
            : new StringInfo(match.TypedText).SubstringByTextElements(0, alreadyTyped);

    /// <summary>Asks the user for the placeholders, then returns focus to the target window.</summary>
    private async Task<(FillInOutcome Outcome, string? Text)> FillInAsync(
        Snippet snippet, nint target, PointInt32 anchor, EditSelection? selection)
    {
        var result = await askForValues(snippet, anchor);
        // Abandoned: no answer came back, so the target window is left as it is and nothing
        // is written.
        if (result.Outcome == FillInOutcome.Abandoned)
            return (result.Outcome, null);

        await ReturnFocusAsync(target, selection);
        return result.Outcome == FillInOutcome.Inserted
            ? (result.Outcome, Placeholders.Fill(snippet.ExpandedText, result.Values))
            : (result.Outcome, null);
    }

    /// <summary>
    /// Deletes what was typed and pastes the snippet from the clipboard, or types it as
    /// keystrokes where the plan calls for no paste.
    /// </summary>
    private async Task<Injection> InjectAsync(string text, int deleteCount)
    {
        var plan = ExpansionPlan.For(text);
        var input = new InputBuilder(InputMonitor.InjectedMarker);

        // Release every modifier the user is still physically holding before synthesising anything.
        // The trigger is often the last keystroke of a gesture the user is still finishing, and a
        // modifier still down would turn the synthetic keys into shortcuts.
        ReleaseModifiers(input);

        ClipboardSnapshot? saved = null;
        var sequenceAfterPaste = 0u;
        if (plan.Paste)
        {
            // Our handle, not NULL, as the clipboard's owner: with a NULL owner, placing data on
            // the emptied clipboard fails.
            var placed = false;
            if (await TryOpenClipboardAsync())
            {
                try
                {
                    saved = ClipboardAccess.Capture();
                    // The HTML travels ahead of the plain text in the same clipboard entry, so a
                    // rich paste gets the formatting and a plain-text field falls back to the text.
                    placed = ClipboardAccess.SetSnippet(plan.Text, plan.Html);
                    if (!placed && saved is not null)
                        ClipboardAccess.Restore(saved);
                }
                finally { Win32.CloseClipboard(); }
            }

            if (!placed)
                return new Injection(false, null, 0);

            sequenceAfterPaste = Win32.GetClipboardSequenceNumber();
        }

        for (var i = 0; i < deleteCount; i++)
            input.Tap(Win32.VK_BACK);

        if (plan.Paste)
            input.Key(Win32.VK_CONTROL).Tap(Win32.VK_V).Key(Win32.VK_CONTROL, up: true);
        else
            input.Text(plan.Text);

        input.Send();
        return new Injection(true, saved, sequenceAfterPaste);
    }

    /// <summary>
    /// Waits for the target app to take its paste, then puts the borrowed clipboard back.
    /// </summary>
    private async Task RestoreClipboardAsync(Injection? injection)
    {
        var saved = injection?.Saved;
        if (saved is null)
            return;             // nothing borrowed

        await Task.Delay(PasteSettleMilliseconds);

        var stillPasted = Win32.GetClipboardSequenceNumber() == injection!.PastedSequence
                          && await TryOpenClipboardAsync();
        if (!stillPasted)
            return;             // a copy arrived meanwhile: restoring would undo it

        try { ClipboardAccess.Restore(saved); }
        finally { Win32.CloseClipboard(); }
    }

    /// <summary>
    /// Returns the part of the abbreviation that was held back to the text box — called on every
    /// path where the snippet did not replace it.
    /// </summary>
    private static void GiveBackLastKeystroke(SnippetMatch match, int alreadyTyped)
    {
        var text = new StringInfo(match.TypedText);
        if (alreadyTyped >= text.LengthInTextElements)
            return;       // every element of the abbreviation already reached the app

        // The untyped remainder, as plain Unicode keystrokes.
        new InputBuilder(InputMonitor.InjectedMarker).Text(text.SubstringByTextElements(alreadyTyped)).Send();
    }

    /// <summary>
    /// Opens the clipboard 15 ms apart, for up to 150 ms. Waits on a task rather than the thread.
    /// </summary>
    /// <remarks>
    /// OpenClipboard fails while another window still has the clipboard open; polling rides out
    /// a few lost races without blocking the thread.
    /// </remarks>
    private async Task<bool> TryOpenClipboardAsync()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (Win32.OpenClipboard(clipboardOwner))
                return true;

            await Task.Delay(15);
        }

        return false;
    }

    // LSHIFT 0xA0, RSHIFT 0xA1, LCTRL 0xA2, RCTRL 0xA3, LALT 0xA4, RALT 0xA5, LWIN 0x5B, RWIN 0x5C.
    // The second field is whether the key-up needs KEYEVENTF_EXTENDEDKEY.
    private static readonly (ushort Key, bool Extended)[] Modifiers =
    [
        (0xA0, false), (0xA1, false), (0xA2, false), (0xA3, true),
        (0xA4, false), (0xA5, true), (0x5B, true), (0x5C, true),
    ];

    /// <summary>Presses up every modifier that is still down, so the next keystroke is a bare character.</summary>
    /// <remarks>
    /// Alt or Win released on its own opens the menu bar or Start, so while either is down an
    /// unassigned key is tapped first.
    /// </remarks>
    private static void ReleaseModifiers(InputBuilder input)
    {
        if (Win32.IsKeyDown(0xA4) || Win32.IsKeyDown(0xA5) || Win32.IsKeyDown(0x5B) || Win32.IsKeyDown(0x5C))
            input.Tap(0xE8);            // unassigned key

        foreach (var (key, extended) in Modifiers)
            if (Win32.IsKeyDown(key))
                input.Key(key, up: true, extended: extended);
    }

    // What an injection left behind. Done false: neither the deletion nor the paste was sent,
    // so the held-back keystrokes are given back. Saved keeps the user's own clipboard until
    // the target app has read the paste; PastedSequence is the clipboard's sequence number
    // right after the snippet was placed.
    private sealed record Injection(
        bool Done,
        ClipboardSnapshot? Saved,
        uint PastedSequence);
}
