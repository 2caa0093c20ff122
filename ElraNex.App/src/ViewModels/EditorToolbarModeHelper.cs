/*
 * Groups the nine formula toolbar modes so callers can test with one check whether a mode belongs
 * to the formula topics.
 */
namespace ElraNex.App.ViewModels;

public static class EditorToolbarModeHelper
{
    /// <summary>
    /// Any mode not listed in this pattern returns false, so a new formula mode only counts once it
    /// is added here.
    /// </summary>
    public static bool IsFormulaTopic(EditorToolbarMode mode) =>
        mode is EditorToolbarMode.FormulaBase
            or EditorToolbarMode.FormulaGreek
            or EditorToolbarMode.FormulaLog
            or EditorToolbarMode.FormulaTrig
            or EditorToolbarMode.FormulaAnalysis
            or EditorToolbarMode.FormulaSymbols
            or EditorToolbarMode.FormulaLogic
            or EditorToolbarMode.FormulaChemistry
            or EditorToolbarMode.FormulaMatrix;
}
