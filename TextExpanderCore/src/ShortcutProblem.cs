/*
 * Shortcut problem codes; None is zero, so a default value reports none.
 */
namespace TextExpander.Core;

public enum ShortcutProblem {
    None = 0,
    Empty = 1,
    HasWhitespace = 2,
    HasTrigger = 3,
    TooLong = 4,
    Duplicate = 5,
}
