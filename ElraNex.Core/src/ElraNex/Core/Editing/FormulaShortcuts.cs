namespace ElraNex.Core.Editing;

/// <summary>Keys typed in a formula that build a structure instead of inserting a character.</summary>
public static class FormulaShortcuts
{
    /// <summary>
    /// "^" a power and "_" a subscript on the term before the caret, "/" a fraction with that term
    /// as numerator, "*" the dot operator. False for any other text, which is then typed as it is.
    /// </summary>
    public static bool TryApply(FormulaEditor editor, string text)
    {
        ArgumentNullException.ThrowIfNull(editor);
        switch (text)
        {
            case "^":
                editor.InsertPower();
                return true;
            case "_":
                editor.InsertSubscript();
                return true;
            case "/":
                editor.InsertFractionOverTerm();
                return true;
            case "*":
                editor.InsertSymbol("·");
                return true;
            default:
                return false;
        }
    }
}
