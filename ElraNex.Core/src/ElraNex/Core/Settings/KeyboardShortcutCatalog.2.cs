/*
 * Declares the fixed catalog of keyboard shortcuts: each definition carries an id, a section, a
 * label resource key, a default gesture and optional alternate key names. The entries live in one
 * private array built with small factory helpers. All exposes that array, DefaultsById maps each
 * id to its default gesture, and Find searches it by id. Static fields are initialized in textual
 * order, so Items has to stay declared before All and DefaultsById, which read it.
 */
namespace ElraNex.Core.Settings;

/// <summary>
/// AlternateKeys lists extra key names given with an entry, for example "Add" for View.ZoomIn next
/// to its OemPlus default; null means the entry has none.
/// </summary>
public sealed record KeyboardShortcutDefinition(
    string Id,
    KeyboardShortcutSection Section,
    string LabelKey,
    KeyGestureSpec DefaultGesture,
    IReadOnlyList<string>? AlternateKeys = null);

public static class KeyboardShortcutCatalog
{
    /// <summary>
    /// Does a linear scan in array order with ordinal, case-sensitive comparison and returns null
    /// when nothing matches. "File.Save" returns the CtrlShift-free Ctrl+S entry, while "file.save"
    /// and a null id both return null.
    /// </summary>
    public static KeyboardShortcutDefinition? Find(string id) =>
        Items.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Takes a string array so entries can pass collection expressions; the array is stored as the
    /// record's read-only list.
    /// </summary>
    private static KeyboardShortcutDefinition Def(
        string id,
        KeyboardShortcutSection section,
        string labelKey,
        KeyGestureSpec gesture,
        string[]? alternateKeys = null) =>
        new(id, section, labelKey, gesture, alternateKeys);

    /// <summary>
    /// The three gesture helpers differ only in the three booleans passed before the key name: Ctrl
    /// sets the first, CtrlShift sets the first two, and Alt sets only the third.
    /// </summary>
    private static KeyGestureSpec Ctrl(string key) => new(true, false, false, key);

    private static KeyGestureSpec CtrlShift(string key) => new(true, true, false, key);

    private static KeyGestureSpec Alt(string key) => new(false, false, true, key);

    /// <summary>
    /// Ids must stay unique, because DefaultsById uses ToDictionary, which throws on a duplicate
    /// key. That would fail the type initializer, and every later use of the catalog would then
    /// throw TypeInitializationException. The array order here is the order All returns and the
    /// order Find searches.
    /// </summary>
    private static readonly KeyboardShortcutDefinition[] Items =
    [
        Def(
            "File.New",
            KeyboardShortcutSection.Document,
            "Keys.R.New.A",
            Ctrl("N")),
        Def(
            "File.Open",
            KeyboardShortcutSection.Document,
            "Keys.R.Open.A",
            Ctrl("O")),
        Def(
            "File.Save",
            KeyboardShortcutSection.Document,
            "Keys.R.Save.A",
            Ctrl("S")),
        Def(
            "File.SaveAs",
            KeyboardShortcutSection.Document,
            "Keys.R.SaveAs.A",
            CtrlShift("S")),
        Def(
            "File.Print",
            KeyboardShortcutSection.Document,
            "Keys.R.Print.A",
            Ctrl("P")),
        Def(
            "Edit.Undo",
            KeyboardShortcutSection.Document,
            "Shortcut.Id.Undo",
            Ctrl("Z")),
        Def(
            "Edit.Redo",
            KeyboardShortcutSection.Document,
            "Shortcut.Id.Redo",
            Ctrl("Y")),
        Def(
            "Edit.Copy",
            KeyboardShortcutSection.Document,
            "Keys.R.Copy.A",
            Ctrl("C")),
        Def(
            "Edit.Paste",
            KeyboardShortcutSection.Document,
            "Keys.R.Paste.A",
            Ctrl("V")),
        Def(
            "Edit.SelectAll",
            KeyboardShortcutSection.Document,
            "Keys.R.SelAll.A",
            Ctrl("A")),
        Def(
            "Edit.Duplicate",
            KeyboardShortcutSection.Sheet,
            "Keys.R.Dup.A",
            Ctrl("D")),
        Def(
            "Edit.DeleteLine",
            KeyboardShortcutSection.Sheet,
            "Keys.R.DelLine.A",
            CtrlShift("Delete")),
        Def(
            "Edit.MoveLineUp",
            KeyboardShortcutSection.Sheet,
            "Shortcut.Id.MoveUp",
            Alt("Up")),
        Def(
            "Edit.MoveLineDown",
            KeyboardShortcutSection.Sheet,
            "Shortcut.Id.MoveDown",
            Alt("Down")),
        Def(
            "View.ZoomIn",
            KeyboardShortcutSection.Sheet,
            "Shortcut.Id.ZoomIn",
            Ctrl("OemPlus"),
            ["Add"]),
        Def(
            "View.ZoomOut",
            KeyboardShortcutSection.Sheet,
            "Shortcut.Id.ZoomOut",
            Ctrl("OemMinus"),
            ["Subtract"]),
        Def(
            "View.ZoomReset",
            KeyboardShortcutSection.Sheet,
            "Keys.R.Zoom100.A",
            Ctrl("D0"),
            ["NumPad0"]),
        Def(
            "Text.Bold",
            KeyboardShortcutSection.Text,
            "Keys.R.Bold.A",
            Ctrl("B")),
        Def(
            "Text.Italic",
            KeyboardShortcutSection.Text,
            "Keys.R.Italic.A",
            Ctrl("I")),
        Def(
            "Text.Underline",
            KeyboardShortcutSection.Text,
            "Keys.R.Under.A",
            Ctrl("U")),
        Def(
            "Formula.Root",
            KeyboardShortcutSection.Formula,
            "Keys.R.Sqrt.A",
            Ctrl("R")),
        Def(
            "Formula.Abs",
            KeyboardShortcutSection.Formula,
            "Keys.R.Abs.A",
            Ctrl("OemPipe"),
            ["OemBackslash"]),
        Def(
            "Formula.Cancel",
            KeyboardShortcutSection.Formula,
            "Keys.R.Cancel.A",
            CtrlShift("X")),
        Def(
            "Favorites.Slot1",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav1",
            Ctrl("D1"),
            ["NumPad1"]),
        Def(
            "Favorites.Slot2",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav2",
            Ctrl("D2"),
            ["NumPad2"]),
        Def(
            "Favorites.Slot3",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav3",
            Ctrl("D3"),
            ["NumPad3"]),
        Def(
            "Favorites.Slot4",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav4",
            Ctrl("D4"),
            ["NumPad4"]),
        Def(
            "Favorites.Slot5",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav5",
            Ctrl("D5"),
            ["NumPad5"]),
        Def(
            "Favorites.Slot6",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav6",
            Ctrl("D6"),
            ["NumPad6"]),
        Def(
            "Favorites.Slot7",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav7",
            Ctrl("D7"),
            ["NumPad7"]),
        Def(
            "Favorites.Slot8",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav8",
            Ctrl("D8"),
            ["NumPad8"]),
        Def(
            "Favorites.Slot9",
            KeyboardShortcutSection.Favorites,
            "Shortcut.Id.Fav9",
            Ctrl("D9"),
            ["NumPad9"]),
    ];

    /// <summary>
    /// Returns the Items array itself, typed as a read-only list, so entries keep their declaration
    /// order.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } = Items;

    /// <summary>
    /// Built once when the type initializes and holds only the default gestures; nothing here reads
    /// AppSettings.KeyboardShortcuts.
    /// </summary>
    public static IReadOnlyDictionary<string, KeyGestureSpec> DefaultsById { get; } =
        Items.ToDictionary(d => d.Id, d => d.DefaultGesture, StringComparer.Ordinal);
}
