using System.Linq;

namespace TextExpander.Core;

public static class SnippetRules
{
    // Longest shortcut the matcher's buffer can hold alongside the trigger.
    public const int MaxShortcutLength = 40;

    /// <summary>A trigger is any single non-control, non-whitespace character.</summary>
    public static bool IsValidTrigger(string? value) =>
        value is { Length: 1 } && !char.IsWhiteSpace(value[0]) && !char.IsControl(value[0]);

    /// <summary>Whether a shortcut can ever match during typing — the matcher's own
    /// filter, also used to skip bad imports.</summary>
    public static bool IsUsableShortcut(string? shortcut) =>
        !string.IsNullOrEmpty(shortcut) &&
        shortcut.Length <= MaxShortcutLength &&
        !shortcut.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    /// <summary>
    /// Whether a snippet's shortcut can actually fire during typing, and whether
    /// another snippet already uses it.
    /// </summary>
    public static ShortcutProblem Check(string? shortcut, char trigger,
        IEnumerable<Snippet> existing, Snippet? self = null)
    {
        // Checks run in a fixed order and only the first problem found is reported.
        if (string.IsNullOrEmpty(shortcut)) return ShortcutProblem.Empty;

        // Every whitespace or control character ends a token in the matcher.
        if (shortcut.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return ShortcutProblem.HasWhitespace;

        // The matcher only reads what follows the last trigger, so such a shortcut
        // could never match.
        if (shortcut.Contains(trigger))
            return ShortcutProblem.HasTrigger;

        // The matcher's buffer holds the whole token plus trigger, so a longer shortcut
        // could never match and would quietly never fire.
        if (shortcut.Length > MaxShortcutLength)
            return ShortcutProblem.TooLong;

        // Passing the snippet being edited as self stops it counting as its own duplicate;
        // matching is by reference, not id.
        if (existing.Any(s => !ReferenceEquals(s, self) &&
                              string.Equals(s.Shortcut, shortcut, StringComparison.OrdinalIgnoreCase)))
            return ShortcutProblem.Duplicate;

        return ShortcutProblem.None;
    }
}
