using System.Text;

namespace TextExpander.Core;

public sealed record SnippetMatch(Snippet Snippet, string TypedText);

/// <summary>
/// The expansion decision engine.
///
/// Feed it the stream of typed text; it reports when the token it has been
/// accumulating is a known shortcut, along with exactly what was typed.
///
/// The trigger character comes from the settings (';' by default). Only whitespace
/// and control characters end a token; the match starts at the last trigger.
/// </summary>
public sealed class SnippetMatcher
{
    // A snippet is at most 40 chars; 41 covers the trigger character.
    private const int MaxBuffer = 41;

    private readonly StringBuilder _typed = new(MaxBuffer * 2);

    // Rebuilt and swapped atomically when settings change, so a concurrent Feed
    // on the keyboard-hook thread always sees a consistent pair.
    private volatile Table _table = new(';', new Dictionary<string, Snippet>(StringComparer.OrdinalIgnoreCase));

    public void Configure(char trigger, IEnumerable<Snippet> snippets)
    {
        var dict = new Dictionary<string, Snippet>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first snippet for shortcuts that differ only by case, matching the
        // importer's choice.
        foreach (var s in snippets)
        {
            // A shortcut that is empty, too long, or holds whitespace or control
            // chars could never be typed as one token, so it is left out.
            if (SnippetRules.IsUsableShortcut(s.Shortcut))
                dict.TryAdd(s.Shortcut, s);
        }
        // A single reference write, so Feed sees either the old trigger and dictionary or the new
        // pair, never a mix.
        _table = new Table(trigger, dict);
    }

    /// <summary>Drop the accumulated text, e.g. on Escape.</summary>
    public void Reset() => _typed.Clear();

    /// <summary>Mirrors a backspace key press by removing the last typed character.</summary>
    public void Backspace()
    {
        if (_typed.Length == 0) return;
        _typed.Length--;

        // Never split a surrogate pair.
        if (_typed.Length > 0 && char.IsHighSurrogate(_typed[^1]))
            _typed.Length--;
    }

    /// <summary>
    /// Processes a chunk of characters that just arrived.
    ///
    /// Returns a match when the text after the last trigger is a known shortcut —
    /// the moment the app should erase the shortcut and paste the replacement.
    /// </summary>
    public SnippetMatch? Feed(string text)
    {
        // Feed and Backspace share _typed without locking, so they are expected to run on one
        // thread.
        foreach (char c in text)
        {
            // Real separators end a token; anything else just extends it.
            // Not ';' itself — "…banana;brb" should look up "brb", not "banana;brb".
            if (char.IsWhiteSpace(c) || char.IsControl(c))
                _typed.Clear();
            else
                _typed.Append(c);
        }

        // Only the tail is kept: with 50 chars buffered, the first 9 are dropped and 41 remain,
        // enough for the trigger plus a 40-char shortcut.
        if (_typed.Length > MaxBuffer)
            _typed.Remove(0, _typed.Length - MaxBuffer);

        // Read once so the trigger and dictionary come from the same snapshot even if Configure
        // runs meanwhile.
        var table = _table;
        int i = LastIndexOf(_typed, table.Trigger);
        // No trigger, or a trigger as the last char, leaves nothing to look up.
        if (i < 0 || i == _typed.Length - 1)
            return null;

        // TypedText includes the trigger, e.g. ";brb", so the caller knows how many chars to
        // erase.
        string typed = _typed.ToString(i, _typed.Length - i);
        // The lookup runs after every chunk, so the first shortcut that matches fires; "br" fires
        // before "brb" can be typed.
        return table.Snippets.TryGetValue(typed[1..], out var snippet)
            ? new SnippetMatch(snippet, typed)
            : null;
    }

    private static int LastIndexOf(StringBuilder text, char value)
    {
        for (int i = text.Length - 1; i >= 0; i--)
            if (text[i] == value) return i;
        return -1;
    }

    /// <summary>
    /// Immutable snapshot that Feed reads as a unit.
    /// </summary>
    private sealed record Table(char Trigger, Dictionary<string, Snippet> Snippets);
}
