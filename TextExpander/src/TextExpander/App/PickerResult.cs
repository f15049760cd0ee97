/*
 * Carries how the picker closed and, only when chosen, the snippet.
 */
#nullable enable

using TextExpander.Core;

namespace TextExpander.App;

public sealed record PickerResult(PickerOutcome Outcome, Snippet? Snippet);
