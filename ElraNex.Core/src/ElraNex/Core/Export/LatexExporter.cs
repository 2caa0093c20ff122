/*
 * Turns the document model into LaTeX text. ToLatex(document) maps each line through
 * ToLatex(line), and formula content goes to ToLatex(node), which makes a fresh Writer that walks
 * the node tree recursively into one StringBuilder. All output passes through Emit, which puts a
 * space between a control word and a following letter or digit. Atoms are mapped through the
 * LatexSymbols tables, and text inside \text{…} is escaped by EscapeText. A Writer lives for one
 * call, so the only state calls share is those static tables.
 */
using System.Text;
using ElraNex.Core.Import;
using ElraNex.Core.Model;

namespace ElraNex.Core.Export;

/// <summary>
/// Writes formulas as LaTeX, in the form <see cref="LatexImporter"/> reads back to the same tree:
/// a nested row is a <c>{…}</c> group, scripts always take braces, fences are
/// <c>\left…\right</c>, an equation system is a <c>cases</c> environment.
/// </summary>
public static class LatexExporter
{
    /// <summary>
    /// The document as LaTeX (the preview): one line per formula or text line, in reading order;
    /// empty lines, separators and graphs are left out. It does not depend on the active line.
    /// </summary>
    public static string ToLatex(MathDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Lines that give "" are dropped, so none leave a blank line: separators, graphs, empty
        // text lines and formula lines that write nothing. A formula, a separator and a text line
        // give two lines joined by "\n".
        return string.Join("\n", document.Lines.Select(ToLatex).Where(latex => latex.Length > 0));
    }

    /// <summary>A formula line as LaTeX, a text line as <c>\text{…}</c>; separators and graphs give "".</summary>
    public static string ToLatex(DocumentLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (line.IsFormula)
            return ToLatex(line.Content);
        if (line.IsText && line.Text is { IsEmpty: false } text)
            return @"\text{" + EscapeText(text.PlainText) + "}";
        return string.Empty;
    }

    public static string ToLatex(MathNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        var writer = new Writer();
        // The top-level row is written without braces; passing it to Node would wrap it in a
        // group. A row holding x, +, 1 gives "x+1", not "{x+1}".
        if (node is RowNode row)
            writer.Row(row);
        else
            writer.Node(node);
        return writer.ToString();
    }

    /// <summary>
    /// Escapes LaTeX special characters for \text{…}. A newline becomes a space so that one line
    /// never spans several output lines, which ToLatex(document) joins with "\n".
    /// </summary>
    private static string EscapeText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            sb.Append(ch switch
            {
                '\\' => @"\textbackslash{}",
                '{' or '}' or '%' or '#' or '&' or '$' or '_' => "\\" + ch,
                '^' => @"\textasciicircum{}",
                '~' => @"\textasciitilde{}",
                '\n' => " ",
                _ => ch.ToString(),
            });
        }

        return sb.ToString();
    }

    /// <summary>
    /// Holds the output buffer for one export. Every write goes through Emit, so the control-word
    /// spacing rule covers every construct.
    /// </summary>
    private sealed class Writer
    {
        private readonly StringBuilder _sb = new();

        public override string ToString() => _sb.ToString();

        public void Row(RowNode row)
        {
            foreach (var child in row.Children)
                Node(child);
        }

        public void Node(MathNode node)
        {
            switch (node)
            {
                // A row nested inside a row becomes a {…} group, which the importer reads back as
                // a nested row.
                case RowNode group:
                    Braced(group);
                    break;
                case TextNode text:
                    Text(text.Text);
                    break;
                case FractionNode fraction:
                    Emit(@"\frac");
                    Braced(fraction.Numerator);
                    Braced(fraction.Denominator);
                    break;
                case PowerNode power:
                    // The exponent is always braced, and ScriptBase decides whether the base is. A
                    // base x with exponent 2 gives x^{2}.
                    ScriptBase(power.Base, node);
                    Emit("^");
                    Braced(power.Exponent);
                    break;
                case SubscriptNode subscript:
                    ScriptBase(subscript.Base, node);
                    Emit("_");
                    Braced(subscript.Index);
                    break;
                case RootNode root:
                    Emit(@"\sqrt");
                    // The optional index goes in square brackets as an unbraced row, so a cube
                    // root of x gives \sqrt[3]{x}.
                    if (root.Index is not null)
                    {
                        Emit("[");
                        Row(root.Index);
                        Emit("]");
                    }

                    Braced(root.Radicand);
                    break;
                case FenceNode fence:
                    // Both delimiters go through Delimiter, and the content is an unbraced row
                    // between \left and \right.
                    Emit(@"\left");
                    Emit(Delimiter(fence.Open));
                    Row(fence.Content);
                    Emit(@"\right");
                    Emit(Delimiter(fence.Close));
                    break;
                case CancelNode cancel:
                    Emit(@"\cancel");
                    Braced(cancel.Content);
                    break;
                case MatrixNode matrix:
                    Matrix(matrix);
                    break;
                case BoxNode box:
                    // Single is drawn like a pair (two arrows), so it reads back as Pair.
                    Emit(box.Kind switch
                    {
                        OrbitalKind.Up => @"\boxed{\uparrow}",
                        OrbitalKind.Empty => @"\boxed{}",
                        _ => @"\boxed{\uparrow\downarrow}",
                    });
                    break;
                case PhantomNode phantom:
                    Emit(@"\phantom");
                    Braced(phantom.Content);
                    break;
                case UnderbraceNode underbrace:
                    Emit(@"\underbrace");
                    Braced(underbrace.Content);
                    Emit("_");
                    Braced(underbrace.Label);
                    break;
                default:
                    // Any other structure: its slots as groups.
                    foreach (var child in node.GetChildren())
                        Node(child);
                    break;
            }
        }

        private void Braced(RowNode row)
        {
            Emit("{");
            Row(row);
            Emit("}");
        }

        /// <summary>
        /// A base that is one atom is written bare (x^{2}, \frac{a}{b}^{2}, x_{1}^{2}); anything else
        /// in braces. A script of the same kind is braced, since x^{2}^{3} is not LaTeX.
        /// </summary>
        private void ScriptBase(RowNode baseRow, MathNode script)
        {
            // Only a base of exactly one child can be bare; an empty base or one with several
            // children is braced. Traces: a base "x" is an atom and gives x^{2}; "12" is not and
            // gives {12}^{2}; a power base under a power gives {x^{2}}^{3}; a subscript base under
            // a power gives x_{1}^{2}. A lone RowNode child is never bare.
            if (baseRow.Children.Count == 1)
            {
                var only = baseRow.Children[0];
                var bare = only switch
                {
                    TextNode text => IsSingleAtom(text.Text),
                    RowNode => false,
                    _ => only.GetType() != script.GetType(),
                };
                if (bare)
                {
                    Node(only);
                    return;
                }
            }

            Braced(baseRow);
        }

        private void Matrix(MatrixNode matrix)
        {
            // Each known delimiter pair picks an environment that carries its own delimiters. Any
            // other pair, such as '(' with ']', gives a plain matrix wrapped in \left and \right
            // with the delimiters as Delimiter writes them.
            var env = (matrix.Open, matrix.Close) switch
            {
                ('(', ')') => "pmatrix",
                ('[', ']') => "bmatrix",
                ('{', '}') => "Bmatrix",
                ('|', '|') => "vmatrix",
                ('‖', '‖') => "Vmatrix",
                ('{', '.') => "cases",
                ('.', '}') => "rcases",
                ('.', '.') => "matrix",
                _ => null,
            };
            if (env is null)
            {
                Emit(@"\left");
                Emit(Delimiter(matrix.Open));
            }

            Emit(@"\begin{" + (env ?? "matrix") + "}");
            // Separators go only between rows and between cells, so a 2×2 matrix gives "a & b \\ c
            // & d".
            for (var r = 0; r < matrix.Rows; r++)
            {
                if (r > 0)
                    Emit(@" \\ ");
                for (var c = 0; c < matrix.Cols; c++)
                {
                    if (c > 0)
                        Emit(" & ");
                    Row(matrix.Cell(r, c));
                }
            }

            Emit(@"\end{" + (env ?? "matrix") + "}");
            if (env is null)
            {
                Emit(@"\right");
                Emit(Delimiter(matrix.Close));
            }
        }

        private void Text(string text)
        {
            // The checks run in order. A name in LatexSymbols.Functions gets a backslash, and it
            // must come first, because such a name is also all letters and would otherwise become
            // \mathrm. Next come words of letters, then words with spaces and simple punctuation.
            // Anything else is written one symbol at a time.
            if (text.Length == 0)
                return;
            if (LatexSymbols.Functions.Contains(text))
            {
                Emit("\\" + text);
                return;
            }

            if (text.Length > 1 && text.All(char.IsLetter))
            {
                // A word typed as one node ("dx") stays one node on import.
                Emit(@"\mathrm{" + text + "}");
                return;
            }

            if (text.Length > 1 && text.Contains(' ') && text.All(c => char.IsLetterOrDigit(c) || c == ' ' || ".,;:!?'\"()-".Contains(c)))
            {
                // Words with spaces ("if ") stay one node, spaces included.
                Emit(@"\text{" + EscapeText(text) + "}");
                return;
            }

            // Text elements (graphemes) keep surrogate pairs and combining marks together, so each
            // is mapped through Symbol as a single unit.
            var elements = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            while (elements.MoveNext())
                Emit(Symbol(elements.GetTextElement()));
        }

        /// <summary>Writes LaTeX, separating a control word from a letter or digit that follows it.</summary>
        private void Emit(string latex)
        {
            if (latex.Length == 0)
                return;
            // Without the space, "\alpha" followed by "x" would become the single control word
            // "\alphax". After "}" or a digit no space is added.
            if (char.IsAsciiLetterOrDigit(latex[0]) && EndsWithControlWord())
                _sb.Append(' ');
            _sb.Append(latex);
        }

        private bool EndsWithControlWord()
        {
            var i = _sb.Length - 1;
            while (i >= 0 && char.IsAsciiLetter(_sb[i]))
                i--;
            // True only when at least one trailing ASCII letter follows an unescaped backslash. A
            // buffer ending in "\\" plus letters is a line break followed by text, not a control
            // word.
            return i >= 0 && i < _sb.Length - 1 && _sb[i] == '\\' && !IsEscapedBackslash(i);
        }

        private bool IsEscapedBackslash(int index)
        {
            var count = 0;
            // An odd count of backslashes just before the index means the one at the index closes
            // an escaped pair.
            for (var i = index - 1; i >= 0 && _sb[i] == '\\'; i--)
                count++;
            return count % 2 == 1;
        }
    }

    /// <summary>
    /// Matches what Text writes as one unit: a function name, a word of letters, or one grapheme.
    /// So "dx" and "x" are atoms, while "12" is two graphemes that are not letters and is not.
    /// </summary>
    private static bool IsSingleAtom(string text) =>
        LatexSymbols.Functions.Contains(text)
        || (text.Length > 1 && text.All(char.IsLetter))
        || new System.Globalization.StringInfo(text).LengthInTextElements == 1;

    private static string Symbol(string element)
    {
        // The minus sign becomes an ASCII hyphen, and the listed double-struck letters become
        // \mathbb. Otherwise a command from LatexSymbols.CommandOf is used, or else the element as
        // it is.
        switch (element)
        {
            case "−":
                return "-";
            case "ℝ" or "ℕ" or "ℤ" or "ℚ" or "ℂ":
                return @"\mathbb{" + element switch { "ℝ" => "R", "ℕ" => "N", "ℤ" => "Z", "ℚ" => "Q", _ => "C" } + "}";
        }

        if (LatexSymbols.CommandOf.TryGetValue(element, out var command))
            return "\\" + command;
        return element;
    }

    /// <summary>
    /// A delimiter missing from LatexSymbols.DelimiterLatex is written as the character itself.
    /// </summary>
    private static string Delimiter(char delimiter) =>
        LatexSymbols.DelimiterLatex.TryGetValue(delimiter, out var latex) ? latex : delimiter.ToString();
}
