/*
 * Declares the keyboard shortcut sections and the fixed string identifiers for shortcut actions.
 * Each identifier is a dot-separated "Group.Action" string, so code that refers to an action can
 * share one spelling instead of repeating literals.
 */
namespace ElraNex.Core.Settings;

/// <summary>
/// Text, Formula and Favorites match the prefixes of their identifiers below. The File, Edit, View
/// and Help identifiers have no section with the same name.
/// </summary>
public enum KeyboardShortcutSection
{
    Document,
    Sheet,
    Text,
    Formula,
    Favorites
}

/// <summary>
/// Because these are const, each value is copied into the code that uses it at compile time.
/// Changing a value therefore takes effect in that code only after it is recompiled.
/// </summary>
public static class KeyboardShortcutIds
{
    public const string FileNew = "File.New";
    public const string FileOpen = "File.Open";
    public const string FileSave = "File.Save";
    public const string FileSaveAs = "File.SaveAs";
    public const string FilePrint = "File.Print";

    public const string EditUndo = "Edit.Undo";
    public const string EditRedo = "Edit.Redo";
    public const string EditCopy = "Edit.Copy";
    public const string EditCut = "Edit.Cut";
    public const string EditPaste = "Edit.Paste";
    public const string EditSelectAll = "Edit.SelectAll";
    public const string EditDuplicate = "Edit.Duplicate";
    public const string EditDeleteLine = "Edit.DeleteLine";
    public const string EditMoveLineUp = "Edit.MoveLineUp";
    public const string EditMoveLineDown = "Edit.MoveLineDown";

    public const string ViewZoomIn = "View.ZoomIn";
    public const string ViewZoomOut = "View.ZoomOut";
    public const string ViewZoomReset = "View.ZoomReset";
    public const string ViewTemplatePanel = "View.TemplatePanel";
    public const string HelpGraffetta = "Help.Graffetta";

    public const string TextBold = "Text.Bold";
    public const string TextItalic = "Text.Italic";
    public const string TextUnderline = "Text.Underline";

    public const string FormulaRoot = "Formula.Root";
    public const string FormulaAbs = "Formula.Abs";
    public const string FormulaCancel = "Formula.Cancel";

    /// <summary>
    /// There are nine favorites slots, numbered 1 through 9, with no slot 0.
    /// </summary>
    public const string FavoritesSlot1 = "Favorites.Slot1";
    public const string FavoritesSlot2 = "Favorites.Slot2";
    public const string FavoritesSlot3 = "Favorites.Slot3";
    public const string FavoritesSlot4 = "Favorites.Slot4";
    public const string FavoritesSlot5 = "Favorites.Slot5";
    public const string FavoritesSlot6 = "Favorites.Slot6";
    public const string FavoritesSlot7 = "Favorites.Slot7";
    public const string FavoritesSlot8 = "Favorites.Slot8";
    public const string FavoritesSlot9 = "Favorites.Slot9";
}
