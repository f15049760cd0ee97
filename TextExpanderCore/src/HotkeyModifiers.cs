/*
 * Modifier keys as bit flags, so combinations OR together; None is zero.
 */
using System;

namespace TextExpander.Core;

[Flags]
public enum HotkeyModifiers {
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
}
