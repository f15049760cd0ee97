/*
 * Three placeholder kinds, with Text as the zero default value.
 */
namespace TextExpander.Core;

public enum PlaceholderKind {
    Text = 0,
    Date = 1,
    Dropdown = 2,
}
