/*
 * Describes one catalog shortcut entry; AlternateKeys defaults to null when no extras exist.
 */
using System.Collections.Generic;

namespace ElraNex.Core.Settings;

public sealed record KeyboardShortcutDefinition(
    string Id,
    KeyboardShortcutSection Section,
    string LabelKey,
    KeyGestureSpec DefaultGesture,
    IReadOnlyList<string>? AlternateKeys = null);
