/*
 * Defines fixed string ids for keyboard shortcuts, each made of a section prefix and a name joined
 * by a dot, such as File.Save. The comments group the ids into document, text formatting, formula
 * and favorites groups, and the document group spans the File, Edit and View prefixes.
 */
namespace ElraNex.Core.Settings;

/// <summary>
/// Well-known shortcut ids. Format: <c>{Section}.{Name}</c>.
/// </summary>
public static class KeyboardShortcutIds
{
    // Document.
    public const string FileNew        = "File.New";
    /// <summary>
    /// Because each value is const, it is compiled into every assembly that reads it, so changing
    /// one means rebuilding those assemblies.
    /// </summary>
    public const string FileOpen       = "File.Open";
    public const string FileSave       = "File.Save";
    public const string FileSaveAs     = "File.SaveAs";
    public const string FilePrint      = "File.Print";
    public const string EditUndo       = "Edit.Undo";
    public const string EditRedo       = "Edit.Redo";
    public const string EditCopy       = "Edit.Copy";
    public const string EditPaste      = "Edit.Paste";
    public const string EditSelectAll  = "Edit.SelectAll";
    public const string EditDuplicate  = "Edit.Duplicate";
    public const string EditDeleteLine = "Edit.DeleteLine";
    public const string EditMoveLineUp   = "Edit.MoveLineUp";
    public const string EditMoveLineDown = "Edit.MoveLineDown";

    /// <summary>
    /// View ids sit in the document group but keep their own View prefix.
    /// </summary>
    public const string ViewZoomIn    = "View.ZoomIn";
    public const string ViewZoomOut   = "View.ZoomOut";
    public const string ViewZoomReset = "View.ZoomReset";

    // Text formatting.
    public const string TextBold      = "Text.Bold";
    public const string TextItalic    = "Text.Italic";
    public const string TextUnderline = "Text.Underline";

    // Formula.
    public const string FormulaRoot   = "Formula.Root";
    public const string FormulaAbs    = "Formula.Abs";
    public const string FormulaCancel = "Formula.Cancel";

    // Favorites slots.
    public const string FavoritesSlot1 = "Favorites.Slot1";
    /// <summary>
    /// Slots run from 1 to 9, and the slot digit is the last character of the id.
    /// </summary>
    public const string FavoritesSlot2 = "Favorites.Slot2";
    public const string FavoritesSlot3 = "Favorites.Slot3";
    public const string FavoritesSlot4 = "Favorites.Slot4";
    public const string FavoritesSlot5 = "Favorites.Slot5";
    public const string FavoritesSlot6 = "Favorites.Slot6";
    public const string FavoritesSlot7 = "Favorites.Slot7";
    public const string FavoritesSlot8 = "Favorites.Slot8";
    public const string FavoritesSlot9 = "Favorites.Slot9";
}
