namespace ElraNex.App.ViewModels;

public enum EditorToolbarMode
{
    /// <summary>
    /// FormulaBase is the zero value and therefore the default toolbar mode.
    /// </summary>
    FormulaBase,
    FormulaGreek,
    FormulaLog,
    FormulaTrig,
    FormulaAnalysis,
    FormulaSymbols,
    FormulaLogic,
    FormulaChemistry,
    FormulaMatrix,
    Text,
    Graph,
    Draw,
    SignChart,
    Ocr
}
