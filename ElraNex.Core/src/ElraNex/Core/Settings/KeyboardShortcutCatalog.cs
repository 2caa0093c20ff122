/*
 * Holds the fixed set of keyboard shortcuts the settings use, each with an id, a section, a label
 * key, a default key gesture and optional alternate keys. Entries are built once through small
 * factory helpers that set the gesture flags. They are then exposed as an ordered list, looked up
 * by id with a linear search, and projected into an id-to-default-gesture dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraNex.Core.Settings;

public static class KeyboardShortcutCatalog
{
    /// <summary>
    /// Array order is the order All returns. Ids must stay unique, because DefaultsById is built
    /// with ToDictionary, which throws on a duplicate key during type initialization and makes the
    /// whole class unusable.
    /// </summary>
    private static readonly KeyboardShortcutDefinition[] Shortcuts =
    [
        Create("File.New", KeyboardShortcutSection.Document, "Keys.R.New.A", Primary("N")),
        Create("File.Open", KeyboardShortcutSection.Document, "Keys.R.Open.A", Primary("O")),
        Create("File.Save", KeyboardShortcutSection.Document, "Keys.R.Save.A", Primary("S")),
        Create("File.SaveAs", KeyboardShortcutSection.Document, "Keys.R.SaveAs.A", PrimaryShift("S")),
        Create("File.Print", KeyboardShortcutSection.Document, "Keys.R.Print.A", Primary("P")),
        Create("Edit.Undo", KeyboardShortcutSection.Document, "Shortcut.Id.Undo", Primary("Z")),
        Create("Edit.Redo", KeyboardShortcutSection.Document, "Shortcut.Id.Redo", Primary("Y")),
        Create("Edit.Copy", KeyboardShortcutSection.Document, "Keys.R.Copy.A", Primary("C")),
        Create("Edit.Cut", KeyboardShortcutSection.Document, "Keys.R.Cut.A", Primary("X")),
        Create("Edit.Paste", KeyboardShortcutSection.Document, "Keys.R.Paste.A", Primary("V")),
        Create("Edit.SelectAll", KeyboardShortcutSection.Document, "Keys.R.SelAll.A", Primary("A")),
        Create("Edit.Duplicate", KeyboardShortcutSection.Sheet, "Keys.R.Dup.A", Primary("D")),
        Create("Edit.DeleteLine", KeyboardShortcutSection.Sheet, "Keys.R.DelLine.A", PrimaryShift("Delete")),
        Create("Edit.MoveLineUp", KeyboardShortcutSection.Sheet, "Shortcut.Id.MoveUp", Alt("Up")),
        Create("Edit.MoveLineDown", KeyboardShortcutSection.Sheet, "Shortcut.Id.MoveDown", Alt("Down")),
        Create("View.ZoomIn", KeyboardShortcutSection.Sheet, "Shortcut.Id.ZoomIn", Primary("OemPlus"), ["Add"]),
        Create("View.ZoomOut", KeyboardShortcutSection.Sheet, "Shortcut.Id.ZoomOut", Primary("OemMinus"), ["Subtract"]),
        Create("View.ZoomReset", KeyboardShortcutSection.Sheet, "Keys.R.Zoom100.A", Primary("D0"), ["NumPad0"]),
        Create("View.TemplatePanel", KeyboardShortcutSection.Sheet, "Shortcut.Id.TemplatePanel", PrimaryShift("T")),
        Create("Help.Graffetta", KeyboardShortcutSection.Sheet, "Shortcut.Id.Graffetta", PrimaryShift("H")),
        Create("Text.Bold", KeyboardShortcutSection.Text, "Keys.R.Bold.A", Primary("B")),
        Create("Text.Italic", KeyboardShortcutSection.Text, "Keys.R.Italic.A", Primary("I")),
        Create("Text.Underline", KeyboardShortcutSection.Text, "Keys.R.Under.A", Primary("U")),
        Create("Formula.Root", KeyboardShortcutSection.Formula, "Keys.R.Sqrt.A", Primary("R")),
        Create("Formula.Abs", KeyboardShortcutSection.Formula, "Keys.R.Abs.A", Primary("OemPipe"), ["OemBackslash"]),
        Create("Formula.Cancel", KeyboardShortcutSection.Formula, "Keys.R.Cancel.A", PrimaryShift("X")),
        Create("Favorites.Slot1", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav1", Primary("D1"), ["NumPad1"]),
        Create("Favorites.Slot2", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav2", Primary("D2"), ["NumPad2"]),
        Create("Favorites.Slot3", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav3", Primary("D3"), ["NumPad3"]),
        Create("Favorites.Slot4", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav4", Primary("D4"), ["NumPad4"]),
        Create("Favorites.Slot5", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav5", Primary("D5"), ["NumPad5"]),
        Create("Favorites.Slot6", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav6", Primary("D6"), ["NumPad6"]),
        Create("Favorites.Slot7", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav7", Primary("D7"), ["NumPad7"]),
        Create("Favorites.Slot8", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav8", Primary("D8"), ["NumPad8"]),
        Create("Favorites.Slot9", KeyboardShortcutSection.Favorites, "Shortcut.Id.Fav9", Primary("D9"), ["NumPad9"])
    ];

    /// <summary>
    /// Returns the same array instance as a read-only list, so no copy is made per call.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All => Shortcuts;

    /// <summary>
    /// Scans entries in order and returns the first whose Id matches exactly with ordinal,
    /// case-sensitive comparison, or null when none does. For example, "File.Save" finds the entry
    /// with Primary("S"), while "file.save" yields null.
    /// </summary>
    public static KeyboardShortcutDefinition? Find(string id)
        => Shortcuts.FirstOrDefault(shortcut =>
            string.Equals(shortcut.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Built once when the type initializes. It must stay declared after Shortcuts, since static
    /// initializers run in textual order and an earlier position would read a null array. Lookups
    /// are ordinal, matching Find.
    /// </summary>
    public static IReadOnlyDictionary<string, KeyGestureSpec> DefaultsById { get; } =
        Shortcuts.ToDictionary(
            shortcut => shortcut.Id,
            shortcut => shortcut.DefaultGesture,
            StringComparer.Ordinal);

    /// <summary>
    /// Passes the optional array straight through, so omitting it leaves AlternateKeys null rather
    /// than empty and readers must check for null.
    /// </summary>
    private static KeyboardShortcutDefinition Create(
        string id,
        KeyboardShortcutSection section,
        string labelKey,
        KeyGestureSpec gesture,
        string[]? alternateKeys = null)
        => new(id, section, labelKey, gesture, alternateKeys);

    /// <summary>
    /// Sets only the first of the three gesture flags, while PrimaryShift below sets the first two
    /// and Alt only the third. So Primary("X") and PrimaryShift("X") are distinct gestures.
    /// </summary>
    private static KeyGestureSpec Primary(string key)
        => new(true, false, false, key);

    private static KeyGestureSpec PrimaryShift(string key)
        => new(true, true, false, key);

    private static KeyGestureSpec Alt(string key)
        => new(false, false, true, key);
}
