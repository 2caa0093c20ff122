using ElraNex.Core.Editing;
using ElraNex.Core.Import;
using ElraNex.Core.Ocr;

namespace ElraNex.App.Services;

/// <summary>
/// Puts an OCR reading into the sheet: text on a text line, a formula on a formula line (read from
/// its LaTeX, or as plain symbols when the LaTeX can't be read), mixed content as one line per
/// text or formula block.
/// </summary>
public static class OcrSheetInserter
{
    public enum Outcome
    {
        /// <summary>A formula read exactly from its LaTeX.</summary>
        Formula,
        /// <summary>A formula whose LaTeX could not be read, inserted as plain symbols.</summary>
        FormulaGraphical,
        Text,
        Mixed,
        EmptyOrUnusable,
    }

    /// <summary>What was inserted, with a short plain-text preview for the status bar.</summary>
    public readonly record struct Result(Outcome Outcome, string Preview);

    private const int PreviewLength = 60;

    /// <summary>
    /// <paramref name="prepareTarget"/> chooses the line to fill; it runs only when there is
    /// something to insert. Without a kind from the engine the content is classified here.
    /// </summary>
    public static Result Insert(FormulaEditor editor, string content, OcrContentKind? kind, Action prepareTarget)
    {
        ArgumentNullException.ThrowIfNull(editor);
        var text = OcrContentParser.UnescapeOcrContent(content ?? string.Empty).Trim();
        if (text.Length == 0 || kind == OcrContentKind.Image || OcrContentParser.LooksLikeJsonDump(text))
            return new Result(Outcome.EmptyOrUnusable, string.Empty);

        prepareTarget();
        switch (kind ?? OcrContentParser.Classify(text))
        {
            case OcrContentKind.Text:
                InsertText(editor, text);
                return new Result(Outcome.Text, Preview(text));
            case OcrContentKind.Mixed:
                var first = true;
                foreach (var block in OcrContentParser.SplitBlocks(text))
                {
                    if (!first)
                        editor.NewLine();
                    first = false;
                    if (block.Kind == OcrBlockKind.Text)
                        InsertText(editor, block.Content);
                    else
                        InsertFormula(editor, block.Content);
                }

                return new Result(Outcome.Mixed, Preview(text));
            default:
                var exact = InsertFormula(editor, text);
                return new Result(exact ? Outcome.Formula : Outcome.FormulaGraphical, Preview(LatexImporter.ToDisplayString(text)));
        }
    }

    private static void InsertText(FormulaEditor editor, string text)
    {
        editor.EnsureActiveLineIsText();
        editor.InsertText(text);
    }

    /// <summary>True when the LaTeX was read into a formula; false when its plain symbols were typed instead.</summary>
    private static bool InsertFormula(FormulaEditor editor, string latex)
    {
        if (editor.Document.ActiveLine.IsText)
            editor.InsertFormulaLine();
        var parsed = LatexImporter.TryParse(latex);
        if (parsed.Success && parsed.Content is { } row && editor.InsertFormulaRowAtCaret(row))
            return true;
        editor.InsertText(LatexImporter.ToDisplayString(latex));
        return false;
    }

    private static string Preview(string text)
    {
        var line = text.ReplaceLineEndings(" ");
        return line.Length <= PreviewLength ? line : line[..PreviewLength] + "…";
    }
}
