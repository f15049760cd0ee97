/*
 * Pins down how Hotkey.TryParse reads text: one or more modifiers and exactly one key, joined by
 * plus signs, with case and spaces around the signs ignored. Any other input is refused and leaves
 * the default Hotkey in the out value.
 */
using TextExpander.Core;

namespace TextExpander.Core.Tests;

public sealed class HotkeyTests
{
    [Fact]
    public void ModifiersAndOneKeyAreParsed()
    {
        Assert.True(Hotkey.TryParse("ctrl + Alt+Space", out var space));
        Assert.Equal(new Hotkey(HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x20), space);
        Assert.True(Hotkey.TryParse("Win+Shift+F12", out var f12));
        Assert.Equal(new Hotkey(HotkeyModifiers.Win | HotkeyModifiers.Shift, 0x7B), f12);
        Assert.True(Hotkey.TryParse("Control+q", out var q));
        // A letter key parses to its upper-case character code, so "q" gives 'Q'.
        Assert.Equal('Q', q.VirtualKey);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Off")]
    [InlineData("Space")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl+F13")]
    public void AnythingElseIsRefused(string? text)
    {
        Assert.False(Hotkey.TryParse(text, out var hotkey));
        Assert.Equal(default, hotkey);
    }
}
