namespace ElraNex.Core.Plotting;

using ElraNex.Core.Import;
using ElraNex.Core.Model;

/// <summary>
/// Geometry label support for formulas and insertion rules.
/// Formula labels wrap their source in dollar delimiters, for example <c>$G_1^2$</c>.
/// </summary>
public static class GeometryLabelText
{
    /// <summary>Marks the start and end of a formula-label source.</summary>
    public const char FormulaDelimiter = '$';

    /// <summary>Same relative size for every plotted formula label.</summary>
    public const double FormulaFontScale = 1.0;

    /// <summary>Parsed formulas are cached by their source.</summary>
    private const int ParsedFormulaCacheMax = 256;
    /// <summary>
    /// Parsing runs outside the lock, so two threads may parse one source at once; the later write
    /// wins.
    /// </summary>
    private static readonly object ParsedFormulaCacheGate = new();
    /// <summary>
    /// Null values record sources that failed to parse, so a failing formula is parsed only once
    /// and is then rejected from the cache.
    /// </summary>
    private static readonly Dictionary<string, RowNode?> ParsedFormulaCache =
        new(StringComparer.Ordinal);

    /// <summary>True when <paramref name="label"/> is wrapped in formula delimiters, as in <c>$G_1^2$</c>.</summary>
    public static bool IsFormula(string? label)
    {
        // A lone "$" stays plain text, while "$$" counts as a formula with an empty source.
        if (string.IsNullOrEmpty(label)) return false;
        string t = label.Trim();
        return t.Length >= 2
            && t[0] == FormulaDelimiter
            && t[^1] == FormulaDelimiter;
    }

    /// <summary>
    /// Inner formula source, for example <c>G_1^2</c> from <c>$G_1^2$</c>.
    /// </summary>
    public static string FormulaSource(string? label)
    {
        if (!IsFormula(label)) return string.Empty;
        string t = label!.Trim();
        return t[1..^1];
    }

    /// <summary>Wraps a formula source in formula delimiters.</summary>
    public static string WrapFormula(string? source)
    {
        return FormulaDelimiter + (source ?? string.Empty) + FormulaDelimiter;
    }

    /// <summary>Parses the formula contained in a canonical geometry label.</summary>
    public static bool TryGetFormula(string? label, out RowNode? row)
    {
        row = null;
        if (!IsFormula(label)) return false;

        string source = FormulaSource(label);
        // Blank sources are rejected before the cache is checked, so they never take a slot.
        if (string.IsNullOrWhiteSpace(source)) return false;

        lock (ParsedFormulaCacheGate)
        {
            if (ParsedFormulaCache.TryGetValue(source, out RowNode? cached))
            {
                row = cached;
                return row is not null;
            }
        }

        RowNode? parsed = null;
        try
        {
            LatexImporter.ParseResult result = LatexImporter.TryParse(source);
            if (result.Success &&
                result.Content?.Children is { Count: > 0 })
                parsed = result.Content;
        }
        catch (Exception)
        {
            parsed = null;
        }

        lock (ParsedFormulaCacheGate)
        {
            // At 256 entries the whole cache is dropped rather than a single entry evicted.
            if (ParsedFormulaCache.Count >= ParsedFormulaCacheMax)
                ParsedFormulaCache.Clear();
            ParsedFormulaCache[source] = parsed;
        }

        row = parsed;
        return row is not null;
    }

    /// <summary>
    /// Non-rich fallback source. Formula labels fall back to their inner source, never raw delimiters.
    /// </summary>
    public static string FallbackText(string? label)
    {
        if (string.IsNullOrEmpty(label)) return string.Empty;
        if (!IsFormula(label)) return label;
        return FormulaSource(label!).Trim();
    }

    /// <summary>Plain-text label for places without rich formula drawing.</summary>
    public static string ToPlainText(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return string.Empty;
        if (!IsFormula(label)) return label.Trim();

        string body = LatexImporter.ToDisplayString(FormulaSource(label));
        // Exponent and index markers are dropped.
        return body
            .Replace("^", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Inserts a plain symbol at the selection. In formula labels the selection is kept inside the delimiters.
    /// </summary>
    public static string InsertSymbol(
        string? label, int selectionStart, int selectionEnd, string symbol, out int caret)
    {
        string raw = label ?? string.Empty;
        ClampSelection(raw, ref selectionStart, ref selectionEnd);

        // For "$ab$" any selection is pulled into 1..3, inside the delimiters.
        if (IsFormula(raw))
            ClampToFormulaSourceRange(raw, ref selectionStart, ref selectionEnd);

        string next = raw[..selectionStart] + symbol + raw[selectionEnd..];
        caret = selectionStart + symbol.Length;
        return next;
    }

    /// <summary>
    /// Inserts power/subscript/fraction/root markup. Selected text becomes the operand where possible;
    /// otherwise empty placeholder groups are inserted and the caret lands inside the first group.
    /// </summary>
    public static string InsertStructure(
        string? label, int selectionStart, int selectionEnd,
        GeometryLabelStructure structure, out int caret)
    {
        string raw = label ?? string.Empty;
        ClampSelection(raw, ref selectionStart, ref selectionEnd);

        if (!IsFormula(raw))
        {
            raw = WrapFormula(raw);
            // Shift by one for the added leading delimiter, so the range still covers the same
            // characters.
            selectionStart += 1;
            selectionEnd += 1;
        }
        else
        {
            ClampToFormulaSourceRange(raw, ref selectionStart, ref selectionEnd);
        }

        string selected = raw[selectionStart..selectionEnd];
        (string openPrefix, string? middle, string close) = structure switch
        {
            GeometryLabelStructure.Power => ("^{", null, "}"),
            GeometryLabelStructure.Subscript => ("_{", null, "}"),
            GeometryLabelStructure.Fraction => (@"\frac{", "}{", "}"),
            _ => (@"\sqrt{", null, "}"),
        };

        string insert = openPrefix + selected + (middle ?? string.Empty) + close;

        string before = raw[..selectionStart];
        string after = raw[selectionEnd..];
        string next = before + insert + after;

        if (selected.Length == 0)
        {
            // With nothing selected the caret sits inside the first empty group, for example right
            // after "\frac{".
            caret = selectionStart + openPrefix.Length;
        }
        else if (middle is not null)
        {
            // A fraction with a selection puts that text in the numerator and the caret in the
            // empty denominator.
            caret = selectionStart + openPrefix.Length + selected.Length + middle.Length;
        }
        else
        {
            // Otherwise the caret goes past the closing brace: "$x$" with 1..2 as Power gives
            // "$^{x}$" and caret 5.
            caret = selectionStart + insert.Length;
        }

        return next;
    }

    private static void ClampSelection(string raw, ref int start, ref int end)
    {
        start = Math.Clamp(start, 0, raw.Length);
        end = Math.Clamp(end, 0, raw.Length);
        if (end < start)
            (start, end) = (end, start);
    }

    private static void ClampToFormulaSourceRange(string raw, ref int start, ref int end)
    {
        // Bounds come from the untrimmed string, so leading whitespace shifts them: for "  $ab$"
        // the range is 3..5.
        int firstDollar = raw.IndexOf(FormulaDelimiter);
        int lastDollar = raw.LastIndexOf(FormulaDelimiter);
        int lo = firstDollar + 1;
        int hi = Math.Max(lo, lastDollar);
        start = Math.Clamp(start, lo, hi);
        end = Math.Clamp(end, start, hi);
    }
}
