/*
 * SnippetMatcher is fed typed text in pieces and keeps a short tail of it. It reports a match when
 * the text after the last trigger equals a configured shortcut, ignoring case. Separators and
 * Reset clear the tail, and Backspace trims it. The SnippetRules tests check shortcut and trigger
 * validation, including the order in which problems are reported.
 */
using TextExpander.Core;

namespace TextExpander.Core.Tests;

public sealed class TypingTests
{
    /// <summary>
    /// Each expanded text is the upper-case form of its shortcut, so a match shows which snippet
    /// was found.
    /// </summary>
    private static SnippetMatcher Matcher(char trigger = ';', params string[] shortcuts)
    {
        var matcher = new SnippetMatcher();
        matcher.Configure(trigger, shortcuts.Select(s => new Snippet { Shortcut = s, ExpandedText = s.ToUpperInvariant() }));
        return matcher;
    }

    [Fact]
    public void TriggerAndShortcutAreFoundCaseInsensitively()
    {
        var matcher = Matcher(';', "brb");

        Assert.Null(matcher.Feed("say ;b"));
        Assert.Null(matcher.Feed("r"));
        // The match completes on the third feed. "brB" after the trigger equals "brb" ignoring
        // case, and TypedText keeps the trigger and the case as typed.
        var match = matcher.Feed("B");

        Assert.Equal(";brB", match!.TypedText);
        Assert.Equal("BRB", match.Snippet.ExpandedText);
    }

    [Fact]
    public void OnlyTheTextAfterTheLastTriggerIsLookedUp()
    {
        var matcher = Matcher(';', "brb");

        Assert.NotNull(matcher.Feed("banana;brb"));
        // A trigger typed after the shortcut starts a new, empty lookup, so ";brb;" finds nothing.
        Assert.Null(Matcher(';', "brb").Feed(";brb;"));
    }

    [Fact]
    public void SeparatorsAndResetClearWhatWasTyped()
    {
        var matcher = Matcher(';', "brb");

        // A space or a tab clears the tail, and the trigger before it is lost with it.
        Assert.Null(matcher.Feed(";br b"));
        Assert.Null(matcher.Feed(";br\tb"));
        matcher.Feed(";br");
        matcher.Reset();
        Assert.Null(matcher.Feed("b"));
    }

    [Fact]
    public void BackspaceRemovesTheLastCharacterAndWholeSurrogatePairs()
    {
        var matcher = Matcher(';', "brb", "b😀");

        matcher.Feed(";brx");
        // Backspace removes the "x", so the following "b" completes ";brb".
        matcher.Backspace();
        Assert.NotNull(matcher.Feed("b"));

        matcher.Reset();
        // Backspace on an empty tail is allowed and leaves the next feed unaffected.
        matcher.Backspace();
        matcher.Feed(";b😀");
        // The emoji is two chars, a surrogate pair. One Backspace removes both, so typing the
        // emoji again completes "b😀".
        matcher.Backspace();
        Assert.NotNull(matcher.Feed("😀"));
    }

    [Fact]
    public void OnlyThe41CharacterTailIsKept()
    {
        var forty = new string('a', 40);
        var matcher = Matcher(';', forty);

        // The trigger plus 40 shortcut characters make exactly 41, the length of the kept tail.
        // The earlier characters fall away without effect.
        Assert.NotNull(matcher.Feed("xxxxxxxxx;" + forty));
        // The trigger fell out of the kept tail, so nothing is found.
        Assert.Null(Matcher(';', forty).Feed(";" + forty + "a"));
    }

    [Fact]
    public void ConfigureReplacesTheTable()
    {
        var matcher = Matcher(';', "brb");
        // After Configure the old trigger and shortcuts no longer match. "bad one" contains a
        // space, so typing its start finds nothing.
        matcher.Configure('#', [new Snippet { Shortcut = "ty" }, new Snippet { Shortcut = "bad one" }]);

        Assert.Null(matcher.Feed(";brb"));
        Assert.NotNull(matcher.Feed(" #ty"));
        Assert.Null(matcher.Feed(" #bad"));
    }

    [Fact]
    public void CheckReportsTheFirstProblemInItsOrder()
    {
        var existing = new Snippet { Shortcut = "Brb" };
        Snippet[] all = [existing];

        // Problems are checked in this order: empty, whitespace, trigger, length, duplicate. So
        // ";" plus 41 letters reports HasTrigger rather than TooLong, and "a;b c" reports
        // whitespace first.
        Assert.Equal(ShortcutProblem.Empty, SnippetRules.Check("", ';', all));
        Assert.Equal(ShortcutProblem.HasWhitespace, SnippetRules.Check("a;b c", ';', all));
        Assert.Equal(ShortcutProblem.HasTrigger, SnippetRules.Check(";" + new string('a', 41), ';', all));
        Assert.Equal(ShortcutProblem.TooLong, SnippetRules.Check(new string('a', 41), ';', all));
        // Duplicates are found ignoring case. Passing the existing snippet as self exempts it, but
        // a separate Snippet with the same shortcut still counts as a duplicate.
        Assert.Equal(ShortcutProblem.Duplicate, SnippetRules.Check("bRB", ';', all));
        Assert.Equal(ShortcutProblem.None, SnippetRules.Check("brb", ';', all, self: existing));
        Assert.Equal(ShortcutProblem.Duplicate, SnippetRules.Check("brb", ';', all, self: new Snippet { Shortcut = "Brb" }));
    }

    [Fact]
    public void TriggersAndShortcutsAreValidatedLikeTheMatcherReadsThem()
    {
        // A valid trigger is a single character that is neither whitespace nor a control
        // character. Null and two-character strings are refused.
        Assert.True(SnippetRules.IsValidTrigger("#"));
        Assert.False(SnippetRules.IsValidTrigger(null));
        Assert.False(SnippetRules.IsValidTrigger(";;"));
        Assert.False(SnippetRules.IsValidTrigger(" "));
        Assert.False(SnippetRules.IsValidTrigger("\u0001"));

        // A usable shortcut is non-null, has no line breaks and is at most 40 characters long, so
        // it fits in the 41-character tail together with the trigger.
        Assert.True(SnippetRules.IsUsableShortcut(new string('a', 40)));
        Assert.False(SnippetRules.IsUsableShortcut(new string('a', 41)));
        Assert.False(SnippetRules.IsUsableShortcut(null));
        Assert.False(SnippetRules.IsUsableShortcut("a\nb"));
    }
}
