namespace ElraNex.App.ViewModels;

/// <summary>
/// Nine modes count as formula topics, and every other EditorToolbarMode value returns false.
/// </summary>
public static class EditorToolbarModeHelper
{
    public static bool IsFormulaTopic(EditorToolbarMode mode) =>
        mode is EditorToolbarMode.Math
            or EditorToolbarMode.Physics
            or EditorToolbarMode.Chemistry
            or EditorToolbarMode.Science
            or EditorToolbarMode.Symbols
            or EditorToolbarMode.Organic
            or EditorToolbarMode.Latex
            or EditorToolbarMode.Code
            or EditorToolbarMode.Table;
}
