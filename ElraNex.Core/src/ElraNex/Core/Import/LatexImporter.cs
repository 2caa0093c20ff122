/*
 * Turns a LaTeX math string into a formula row tree in two passes. Tokenize makes a flat list of
 * tokens: characters, commands, braces, scripts, & and \\, \left/\right, and \begin/\end carrying
 * the environment name. Parser then pairs every opener with its closer once, in its constructor,
 * and walks token ranges recursively; each step appends nodes to a target RowNode and passes a
 * depth counter along. Every error is a FormatException, which TryParse turns into a failed
 * ParseResult. ToDisplayString parses the same way and flattens the tree into a line of plain
 * text.
 */
using System.Globalization;
using System.Text;
using ElraNex.Core.Model;

namespace ElraNex.Core.Import;

/// <summary>
/// Reads LaTeX math into a formula row: one text node per character, function names (<c>\sin</c>)
/// and <c>\mathrm{…}</c> words as one node, <c>{…}</c> as a nested row, scripts, fractions,
/// roots, <c>\left…\right</c> and bare <c>( )</c>, <c>[ ]</c>, <c>\{ \}</c>, <c>| |</c> pairs as
/// fences, <c>\cancel</c>, matrix environments and <c>cases</c> systems. An unknown command,
/// unbalanced braces or nesting deeper than <see cref="MaxNestingDepth"/> fail the whole parse.
/// </summary>
public static class LatexImporter
{
    /// <summary>Deepest nesting of rows read, so the tree stays within what a document can save.</summary>
    public const int MaxNestingDepth = Persistence.ElraNexDocumentSerializer.MaxNodeDepth / 2;

    /// <summary>
    /// Built only through Ok and Fail. Ok sets Content and leaves Error null; Fail does the
    /// reverse.
    /// </summary>
    public sealed class ParseResult
    {
        private ParseResult(bool success, RowNode? content, string? error)
        {
            Success = success;
            Content = content;
            Error = error;
        }

        public bool Success { get; }

        /// <summary>The formula row; null when the parse failed.</summary>
        public RowNode? Content { get; }

        /// <summary>Why the parse failed (for logs); null on success.</summary>
        public string? Error { get; }

        internal static ParseResult Ok(RowNode content) => new(true, content, null);

        internal static ParseResult Fail(string error) => new(false, null, error);
    }

    /// <summary>
    /// Null input is read as empty. Empty input gives a successful, empty row, because the parser
    /// finds no tokens.
    /// </summary>
    public static ParseResult TryParse(string? latex)
    {
        var source = StripMathDelimiters(latex ?? string.Empty);
        try
        {
            // Pairing in the Parser constructor runs before any parsing, so unbalanced input fails
            // before a single node is built.
            var parser = new Parser(Tokenize(source));
            var row = new RowNode();
            // Depth starts at 1, so the top row itself counts against MaxNestingDepth.
            parser.ParseRow(0, parser.Count, row, 1);
            return ParseResult.Ok(row);
        }
        catch (FormatException ex)
        {
            // Only FormatException is caught; every parse error raised in this class has that
            // type.
            return ParseResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// A plain-text reading of a LaTeX formula for places without formula drawing: symbols as
    /// Unicode, a/b for fractions, √ for roots; <c>^</c> and <c>_</c> stay as markers.
    /// Unreadable LaTeX loses only its backslashes and braces.
    /// </summary>
    public static string ToDisplayString(string? latex)
    {
        // Null or whitespace input returns empty without being parsed, so no fallback text is
        // produced for it.
        if (string.IsNullOrWhiteSpace(latex))
            return string.Empty;
        var result = TryParse(latex);
        if (!result.Success || result.Content is null)
        {
            // Fallback for LaTeX the parser rejects: "\frac{a}{b" (an unclosed brace) becomes
            // "fracab".
            return latex.Replace("\\", string.Empty, StringComparison.Ordinal)
                .Replace("{", string.Empty, StringComparison.Ordinal)
                .Replace("}", string.Empty, StringComparison.Ordinal)
                .Trim();
        }

        var sb = new StringBuilder();
        Display(result.Content, sb);
        // Trim removes spaces that text nodes carried in at either end of the result.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Appends the plain reading of a node to the builder, recursing through children. For example,
    /// \frac{a+b}{2} gives "(a−b…" no: it gives "(a+b)/2", because the numerator row holds three
    /// nodes and is wrapped. Exponents and subscript indices are never wrapped, so x^{n+1} reads
    /// "x^n+1".
    /// </summary>
    private static void Display(MathNode node, StringBuilder sb)
    {
        switch (node)
        {
            case RowNode row:
                foreach (var child in row.Children)
                    Display(child, sb);
                break;
            case TextNode text:
                sb.Append(text.Text);
                break;
            case FractionNode fraction:
                DisplayOperand(fraction.Numerator, sb);
                sb.Append('/');
                DisplayOperand(fraction.Denominator, sb);
                break;
            case PowerNode power:
                Display(power.Base, sb);
                sb.Append('^');
                Display(power.Exponent, sb);
                break;
            case SubscriptNode subscript:
                Display(subscript.Base, sb);
                sb.Append('_');
                Display(subscript.Index, sb);
                break;
            case RootNode root:
                // A root index is written before the sign, so \sqrt[3]{x} reads "3√x".
                if (root.Index is not null)
                    Display(root.Index, sb);
                sb.Append('√');
                DisplayOperand(root.Radicand, sb);
                break;
            case FenceNode fence:
                // '.' marks a missing delimiter, as from \left. or the open side of rcases, and
                // prints nothing.
                if (fence.Open != '.')
                    sb.Append(fence.Open);
                Display(fence.Content, sb);
                if (fence.Close != '.')
                    sb.Append(fence.Close);
                break;
            case MatrixNode matrix:
                if (matrix.Open != '.')
                    sb.Append(matrix.Open);
                // Rows are separated by "; " and cells by ", ". A 2×2 pmatrix of a, b, c, d reads
                // "(a, b; c, d)".
                for (var r = 0; r < matrix.Rows; r++)
                {
                    if (r > 0)
                        sb.Append("; ");
                    for (var c = 0; c < matrix.Cols; c++)
                    {
                        if (c > 0)
                            sb.Append(", ");
                        Display(matrix.Cell(r, c), sb);
                    }
                }

                if (matrix.Close != '.')
                    sb.Append(matrix.Close);
                break;
            case BoxNode box:
                // Up prints "[↑]" and Empty prints "[ ]"; every other kind prints "[↑↓]".
                sb.Append(box.Kind switch { OrbitalKind.Up => "[↑]", OrbitalKind.Empty => "[ ]", _ => "[↑↓]" });
                break;
            // Phantom content takes up no text. For an underbrace, only its content is printed and
            // the label is dropped.
            case PhantomNode:
                break;
            case UnderbraceNode underbrace:
                Display(underbrace.Content, sb);
                break;
            default:
                // Any other node type, such as a cancel node, prints only its children in order.
                foreach (var child in node.GetChildren())
                    Display(child, sb);
                break;
        }
    }

    /// <summary>An operand of more than one node goes in parentheses: (a+b)/2, √(x+1).</summary>
    private static void DisplayOperand(RowNode row, StringBuilder sb)
    {
        // A single node, including one fence or group, needs no extra parentheses: \frac{(a+b)}{2}
        // also reads "(a+b)/2".
        var wrap = row.Children.Count > 1;
        if (wrap)
            sb.Append('(');
        Display(row, sb);
        if (wrap)
            sb.Append(')');
    }

    /// <summary>Drops one pair of $…$, $$…$$, \(…\) or \[…\] around the whole formula.</summary>
    private static string StripMathDelimiters(string latex)
    {
        // "$$" is tried before "$" so that $$x$$ loses both dollar signs on each side. The length
        // check stops a lone "$" from counting as both opener and closer. Only the outer pair is
        // removed.
        var t = latex.Trim();
        foreach (var (open, close) in new[] { ("$$", "$$"), ("\\(", "\\)"), ("\\[", "\\]"), ("$", "$") })
        {
            if (t.Length >= open.Length + close.Length && t.StartsWith(open, StringComparison.Ordinal)
                && t.EndsWith(close, StringComparison.Ordinal))
                return t[open.Length..^close.Length];
        }

        return t;
    }

    // ---- tokens ----

    private enum TokenKind
    {
        Char,
        Command,
        OpenBrace,
        CloseBrace,
        Superscript,
        Subscript,
        Ampersand,
        /// <summary>
        /// Produced by \\; it ends a row inside an environment.
        /// </summary>
        RowSeparator,
        Left,
        Right,
        Begin,
        End,

        /// <summary>The raw {…} argument of a text command, spaces included.</summary>
        TextArgument,
    }

    /// <summary>
    /// Text holds one of these: a character's text element, a command name without its backslash,
    /// an environment name, or the raw contents of a text argument.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text);

    /// <summary>
    /// Whitespace never becomes a token, so spaces in math mode carry no meaning. Text arguments
    /// are the only place where spaces survive.
    /// </summary>
    private static List<Token> Tokenize(string source)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < source.Length)
        {
            var ch = source[i];
            if (char.IsWhiteSpace(ch))
            {
                i++;
                continue;
            }

            // A % comment runs to the end of its line, and the newline is then skipped as
            // whitespace. An escaped \% never gets here, because the backslash branch consumes
            // both characters.
            if (ch == '%')
            {
                while (i < source.Length && source[i] != '\n')
                    i++;
                continue;
            }

            switch (ch)
            {
                case '{':
                    tokens.Add(new Token(TokenKind.OpenBrace, "{"));
                    i++;
                    continue;
                case '}':
                    tokens.Add(new Token(TokenKind.CloseBrace, "}"));
                    i++;
                    continue;
                case '^':
                    tokens.Add(new Token(TokenKind.Superscript, "^"));
                    i++;
                    continue;
                case '_':
                    tokens.Add(new Token(TokenKind.Subscript, "_"));
                    i++;
                    continue;
                case '&':
                    tokens.Add(new Token(TokenKind.Ampersand, "&"));
                    i++;
                    continue;
                case '\\':
                    i = ReadCommand(source, i, tokens);
                    continue;
            }

            // Taking a whole text element keeps a surrogate pair or a letter with combining marks
            // as one Char token.
            var element = StringInfo.GetNextTextElement(source, i);
            tokens.Add(new Token(TokenKind.Char, element));
            i += element.Length;
        }

        return tokens;
    }

    /// <summary>
    /// Reads the command that starts at the backslash at i, adds its token or tokens, and returns
    /// the index just past it.
    /// </summary>
    private static int ReadCommand(string source, int i, List<Token> tokens)
    {
        var start = i + 1;
        if (start >= source.Length)
            throw new FormatException("A backslash ends the formula.");
        if (!char.IsAsciiLetter(source[start]))
        {
            // A single non-letter after the backslash is the whole command name: "\{" gives
            // Command "{" and "\," gives Command ",". A doubled backslash gives RowSeparator
            // instead.
            if (source[start] == '\\')
                tokens.Add(new Token(TokenKind.RowSeparator, @"\\"));
            else
                tokens.Add(new Token(TokenKind.Command, source[start].ToString()));
            return start + 1;
        }

        // A command name is the longest run of ASCII letters, so "\alphax" reads as the command
        // "alphax".
        var end = start;
        while (end < source.Length && char.IsAsciiLetter(source[end]))
            end++;
        var name = source[start..end];
        switch (name)
        {
            case "left":
                tokens.Add(new Token(TokenKind.Left, name));
                return end;
            case "right":
                tokens.Add(new Token(TokenKind.Right, name));
                return end;
            case "begin" or "end":
                var open = end;
                while (open < source.Length && char.IsWhiteSpace(source[open]))
                    open++;
                // The environment name is read straight from the source up to the first "}", so it
                // is never tokenized. Whitespace may stand between \begin and its brace.
                var close = open < source.Length && source[open] == '{' ? source.IndexOf('}', open) : -1;
                if (close < 0)
                    throw new FormatException($"\\{name} has no environment name.");
                var env = source[(open + 1)..close].Trim();
                tokens.Add(new Token(name == "begin" ? TokenKind.Begin : TokenKind.End, env));
                return close + 1;
            default:
                tokens.Add(new Token(TokenKind.Command, name));
                // For a text command, the braced argument that follows is captured raw by
                // ReadTextArgument.
                if (LatexSymbols.TextCommands.Contains(name))
                    return ReadTextArgument(source, end, tokens);
                return end;
        }
    }

    /// <summary>Keeps the {…} after a text command as one raw token, since its spaces count.</summary>
    private static int ReadTextArgument(string source, int i, List<Token> tokens)
    {
        // Without a "{" after the command, nothing is captured. ReadPlainArgument then takes the
        // next token, so \text x gives "x".
        while (i < source.Length && char.IsWhiteSpace(source[i]))
            i++;
        if (i >= source.Length || source[i] != '{')
            return i;
        var depth = 0;
        for (var j = i; j < source.Length; j++)
        {
            // A backslash skips the next character, so \{ and \} do not change the brace depth.
            // For example, "\text{a \{b\}}" keeps "a \{b\}" raw.
            if (source[j] == '\\')
            {
                j++;
                continue;
            }

            if (source[j] == '{')
                depth++;
            else if (source[j] == '}' && --depth == 0)
            {
                tokens.Add(new Token(TokenKind.TextArgument, source[(i + 1)..j]));
                return j + 1;
            }
        }

        throw new FormatException("A text argument has no closing brace.");
    }

    /// <summary>Plain text of a raw text argument: escapes and known symbol commands become characters.</summary>
    private static string UnescapeText(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (ch is '{' or '}')
                continue;
            if (ch != '\\')
            {
                sb.Append(ch);
                continue;
            }

            if (i + 1 >= raw.Length)
                throw new FormatException("A backslash ends a text argument.");
            if (!char.IsAsciiLetter(raw[i + 1]))
            {
                sb.Append(raw[++i] == '\\' ? ' ' : raw[i]);
                continue;
            }

            var end = i + 1;
            while (end < raw.Length && char.IsAsciiLetter(raw[end]))
                end++;
            var name = raw[(i + 1)..end];
            if (name == "textbackslash")
                sb.Append('\\');
            else if (LatexSymbols.SymbolOf.TryGetValue(name, out var symbol))
                sb.Append(symbol);
            else
                throw new FormatException($"Unknown command \\{name} in text.");
            // A command word swallows the one space after it, as in TeX.
            i = end < raw.Length && raw[end] == ' ' ? end : end - 1;
        }

        return sb.ToString();
    }

    // ---- parser ----

    private sealed class Parser
    {
        private readonly List<Token> _tokens;

        /// <summary>For each opening brace, \left and \begin: the index of its closing partner.</summary>
        private readonly int[] _match;

        /// <summary>
        /// One pass with a stack. Each closer must match the kind on top of the stack, and \end
        /// must name the same environment as its \begin; every other token keeps −1. Since all
        /// pairs are checked here, the parsing methods use _match ranges without checking them
        /// again. For example, "{a\right)" fails with "Unbalanced '\right'".
        /// </summary>
        public Parser(List<Token> tokens)
        {
            _tokens = tokens;
            _match = new int[tokens.Count];
            var stack = new Stack<int>();
            for (var i = 0; i < tokens.Count; i++)
            {
                _match[i] = -1;
                switch (tokens[i].Kind)
                {
                    case TokenKind.OpenBrace or TokenKind.Left or TokenKind.Begin:
                        stack.Push(i);
                        break;
                    case TokenKind.CloseBrace or TokenKind.Right or TokenKind.End:
                        var expected = tokens[i].Kind switch
                        {
                            TokenKind.CloseBrace => TokenKind.OpenBrace,
                            TokenKind.Right => TokenKind.Left,
                            _ => TokenKind.Begin,
                        };
                        if (stack.Count == 0 || tokens[stack.Peek()].Kind != expected
                            || (expected == TokenKind.Begin && tokens[stack.Peek()].Text != tokens[i].Text))
                            throw new FormatException($"Unbalanced '{Describe(tokens[i])}'.");
                        _match[stack.Pop()] = i;
                        break;
                }
            }

            // Any opener still on the stack was never closed; the innermost one is reported.
            if (stack.Count > 0)
                throw new FormatException($"Unclosed '{Describe(tokens[stack.Peek()])}'.");
        }

        public int Count => _tokens.Count;

        /// <summary>
        /// Parses every atom in the token range [start, end) into the given row.
        /// </summary>
        public void ParseRow(int start, int end, RowNode into, int depth)
        {
            if (depth > MaxNestingDepth)
                throw new FormatException("The formula is nested too deeply.");
            var pos = start;
            while (pos < end)
                ParseAtom(ref pos, end, into, depth);
        }

        /// <summary>
        /// Parses one atom starting at pos and leaves pos just past it. An &amp; or \\ outside an
        /// environment lands in the default case and fails.
        /// </summary>
        private void ParseAtom(ref int pos, int end, RowNode into, int depth)
        {
            // Arguments without braces (\sqrt\sqrt…) nest through here rather than ParseRow.
            if (depth > MaxNestingDepth)
                throw new FormatException("The formula is nested too deeply.");
            var token = _tokens[pos];
            switch (token.Kind)
            {
                case TokenKind.Char:
                    pos++;
                    ParseChar(token.Text, ref pos, end, into, depth);
                    return;
                // A braced group stays a nested RowNode here. ParseScript may later unwrap it into
                // a script base.
                case TokenKind.OpenBrace:
                    var group = new RowNode();
                    ParseRow(pos + 1, _match[pos], group, depth + 1);
                    pos = _match[pos] + 1;
                    into.Add(group);
                    return;
                case TokenKind.Superscript or TokenKind.Subscript:
                    pos++;
                    ParseScript(token.Kind == TokenKind.Superscript, ref pos, end, into, depth);
                    return;
                case TokenKind.Left:
                    // ParseLeftRight moves pos itself, past the delimiter that follows \right.
                    ParseLeftRight(ref pos, into, depth);
                    return;
                case TokenKind.Begin:
                    into.Add(ParseEnvironment(ref pos, depth));
                    return;
                case TokenKind.Command:
                    pos++;
                    ParseCommand(token.Text, ref pos, end, into, depth);
                    return;
                default:
                    throw new FormatException($"'{Describe(token)}' is out of place.");
            }
        }

        /// <summary>
        /// "(", "[" and "|" open a bare fence only when a matching closer exists before end;
        /// otherwise they stay literal text. "(a+b)" becomes a fence holding a, +, b, while "(a"
        /// gives the text "(" followed by "a". A hyphen becomes the Unicode minus sign.
        /// </summary>
        private void ParseChar(string text, ref int pos, int end, RowNode into, int depth)
        {
            var closer = text switch { "(" => ")", "[" => "]", "|" => "|", _ => null };
            if (closer is not null && FindBare(pos, end, text, closer) is var close and >= 0)
            {
                // pos already points past the opener, so the fence content is the token range
                // [pos, close).
                into.Add(Fence(text[0], closer[0], pos, close, depth));
                pos = close + 1;
                return;
            }

            into.Add(new TextNode(text == "-" ? "−" : text));
        }

        /// <summary>
        /// Structural commands are handled first. After them come text commands, function names,
        /// sizing commands, a bare \{ … \} fence, symbols and delimiter commands, in that order.
        /// Any command matched by none of these fails the parse.
        /// </summary>
        private void ParseCommand(string name, ref int pos, int end, RowNode into, int depth)
        {
            switch (name)
            {
                case "frac" or "dfrac" or "tfrac":
                    var fraction = new FractionNode();
                    ParseArgument(ref pos, end, fraction.Numerator, depth);
                    ParseArgument(ref pos, end, fraction.Denominator, depth);
                    into.Add(fraction);
                    return;
                case "sqrt":
                    // An optional root index exists only when the token right after \sqrt is a
                    // bare "[". FindBare starts inside it, so brackets nested in the index pair up
                    // correctly.
                    var hasIndex = pos < end && IsChar(pos, "[");
                    var root = new RootNode(hasIndex);
                    if (hasIndex)
                    {
                        var close = FindBare(pos + 1, end, "[", "]");
                        if (close < 0)
                            throw new FormatException("\\sqrt[ has no closing ].");
                        ParseRow(pos + 1, close, root.Index!, depth + 1);
                        pos = close + 1;
                    }

                    ParseArgument(ref pos, end, root.Radicand, depth);
                    into.Add(root);
                    return;
                case "cancel" or "bcancel" or "xcancel":
                    var cancel = new CancelNode();
                    ParseArgument(ref pos, end, cancel.Content, depth);
                    into.Add(cancel);
                    return;
                // Phantom content is still parsed, so errors inside it still fail the parse, even
                // though display prints nothing for it.
                case "phantom" or "hphantom" or "vphantom":
                    var phantom = new PhantomNode();
                    ParseArgument(ref pos, end, phantom.Content, depth);
                    into.Add(phantom);
                    return;
                case "underbrace":
                    var underbrace = new UnderbraceNode();
                    ParseArgument(ref pos, end, underbrace.Content, depth);
                    // A label is read only when "_" follows the content immediately.
                    if (pos < end && _tokens[pos].Kind == TokenKind.Subscript)
                    {
                        pos++;
                        ParseArgument(ref pos, end, underbrace.Label, depth);
                    }

                    into.Add(underbrace);
                    return;
                case "boxed":
                    var content = new RowNode();
                    ParseArgument(ref pos, end, content, depth);
                    into.Add(ToBox(content));
                    return;
                case "mathbb":
                    // Only these five letters are accepted. For example, \mathbb{R} gives "ℝ", and
                    // any other letter fails the parse.
                    var letter = ReadPlainArgument(ref pos, end);
                    into.Add(new TextNode(letter switch
                    {
                        "R" => "ℝ", "N" => "ℕ", "Z" => "ℤ", "Q" => "ℚ", "C" => "ℂ",
                        _ => throw new FormatException($"\\mathbb{{{letter}}} is not supported."),
                    }));
                    return;
            }

            if (LatexSymbols.TextCommands.Contains(name))
            {
                var text = ReadPlainArgument(ref pos, end);
                // Every text command except text, textrm, textit and textbf loses all spaces in
                // its argument. An empty result adds no node.
                if (name != "text" && name != "textrm" && name != "textit" && name != "textbf")
                    text = text.Replace(" ", string.Empty, StringComparison.Ordinal);
                if (text.Length > 0)
                    into.Add(new TextNode(text));
                return;
            }

            if (LatexSymbols.Functions.Contains(name))
            {
                // A function name becomes one text node, so \sin reads "sin" as a single node.
                into.Add(new TextNode(name));
                return;
            }

            // Sizing commands are dropped. The next token is parsed on its own as an ordinary
            // atom.
            if (LatexSymbols.Sizing.Contains(name))
                return;

            // A fence is made only when a bare \} follows. FindBare compares commands with their
            // backslash, which is why the opener and closer are given as "\{" and "\}". Without a
            // closer, \{ falls through to the symbol and delimiter lookups.
            if (name == "{" && FindBare(pos, end, @"\{", @"\}") is var close2 and >= 0)
            {
                into.Add(Fence('{', '}', pos, close2, depth));
                pos = close2 + 1;
                return;
            }

            if (LatexSymbols.SymbolOf.TryGetValue(name, out var symbol))
            {
                into.Add(new TextNode(symbol));
                return;
            }

            if (LatexSymbols.DelimiterCommands.TryGetValue(name, out var delimiter))
            {
                // A delimiter command used outside \left/\right becomes a plain text character.
                into.Add(new TextNode(delimiter.ToString()));
                return;
            }

            throw new FormatException($"Unknown command \\{name}.");
        }

        /// <summary>
        /// ^ and _ take the node before them as their base (a {…} group gives its content), or
        /// an empty base at the start of a row.
        /// </summary>
        private void ParseScript(bool superscript, ref int pos, int end, RowNode into, int depth)
        {
            // For example, "x^2" becomes a power with base x. "{ab}^2" moves a and b straight into
            // the base rather than nesting a row. In "x^2^3" the base is the first power, and a
            // script at the start of a row gets an empty base.
            MathNode script;
            RowNode baseRow;
            RowNode argument;
            if (superscript)
            {
                var power = new PowerNode();
                (script, baseRow, argument) = (power, power.Base, power.Exponent);
            }
            else
            {
                var subscript = new SubscriptNode();
                (script, baseRow, argument) = (subscript, subscript.Base, subscript.Index);
            }

            if (into.Children.Count > 0)
            {
                var previous = into.Children[^1];
                into.Children.RemoveAt(into.Children.Count - 1);
                if (previous is RowNode group)
                    MoveChildren(group, baseRow);
                else
                    baseRow.Add(previous);
            }

            // The base is taken from the row before the argument is parsed, so the script replaces
            // its base in place.
            ParseArgument(ref pos, end, argument, depth);
            into.Add(script);
        }

        private void ParseLeftRight(ref int pos, RowNode into, int depth)
        {
            var right = _match[pos];
            // These checks fail when no token stands between \left and \right, or when \right is
            // the last token. In both cases one of the two delimiters is missing.
            if (pos + 1 >= right || right + 1 >= _tokens.Count)
                throw new FormatException("\\left or \\right has no delimiter.");
            // The tokens right after \left and right after \right are the delimiters; the content
            // is everything in between.
            var open = DelimiterOf(_tokens[pos + 1]);
            var close = DelimiterOf(_tokens[right + 1]);
            var fence = Fence(open, close, pos + 2, right, depth);
            pos = right + 2;
            // \left( \begin{matrix} … \end{matrix} \right) is one matrix with those delimiters.
            if (fence.Content.Children is [MatrixNode { Open: '.', Close: '.' } inner])
            {
                // When the only content is one matrix without delimiters, the fence's delimiters
                // move onto a copy of that matrix. For example,
                // \left(\begin{matrix}a&b\end{matrix}\right) becomes a 1×2 matrix with "(" and
                // ")".
                var matrix = new MatrixNode(inner.Rows, inner.Cols, open, close);
                for (var r = 0; r < inner.Rows; r++)
                {
                    for (var c = 0; c < inner.Cols; c++)
                        MoveChildren(inner.Cell(r, c), matrix.Cell(r, c));
                }

                into.Add(matrix);
                return;
            }

            into.Add(fence);
        }

        private MatrixNode ParseEnvironment(ref int pos, int depth)
        {
            // The End token matching this Begin marks the end of the environment body.
            var env = _tokens[pos].Text;
            var end = _match[pos];
            (char Open, char Close) delimiters = env switch
            {
                "pmatrix" => ('(', ')'),
                "bmatrix" => ('[', ']'),
                "Bmatrix" => ('{', '}'),
                "vmatrix" => ('|', '|'),
                "Vmatrix" => ('‖', '‖'),
                "cases" or "dcases" => ('{', '.'),
                "rcases" => ('.', '}'),
                "matrix" or "smallmatrix" or "array" or "aligned" or "gathered" or "split" => ('.', '.'),
                _ => throw new FormatException($"Unknown environment {env}."),
            };
            var start = pos + 1;
            // The column specification of an array is not kept.
            if (env == "array" && start < end && _tokens[start].Kind == TokenKind.OpenBrace)
                start = _match[start] + 1;

            var rows = SplitCells(start, end);
            // Rows can differ in length; the widest row sets the column count, and cells past a
            // shorter row's end are not parsed. SplitCells always returns at least one row with a
            // cell, so Max never runs on an empty list.
            var cols = rows.Max(r => r.Count);
            var matrix = new MatrixNode(rows.Count, cols, delimiters.Open, delimiters.Close);
            for (var r = 0; r < rows.Count; r++)
            {
                for (var c = 0; c < rows[r].Count; c++)
                    ParseRow(rows[r][c].Start, rows[r][c].End, matrix.Cell(r, c), depth + 1);
            }

            // pos moves past the \end token.
            pos = end + 1;
            return matrix;
        }

        /// <summary>Token ranges of the cells, split at top-level &amp; and \\; a trailing \\ adds no row.</summary>
        private List<List<(int Start, int End)>> SplitCells(int start, int end)
        {
            // Groups, \left…\right pairs and nested environments are skipped whole, so the & and
            // \\ inside them belong to the inner structure.
            var rows = new List<List<(int, int)>> { new() };
            var cellStart = start;
            for (var i = start; i < end; i++)
            {
                switch (_tokens[i].Kind)
                {
                    case TokenKind.OpenBrace or TokenKind.Left or TokenKind.Begin:
                        i = _match[i];
                        break;
                    case TokenKind.Ampersand:
                        rows[^1].Add((cellStart, i));
                        cellStart = i + 1;
                        break;
                    case TokenKind.RowSeparator:
                        rows[^1].Add((cellStart, i));
                        rows.Add([]);
                        cellStart = i + 1;
                        break;
                }
            }

            // For example, "a&b\\c\\" yields two rows: after the last \\ the open row is empty and
            // is removed. An empty body keeps one empty cell, which gives a 1×1 matrix.
            if (cellStart < end || rows[^1].Count > 0 || rows.Count == 1)
                rows[^1].Add((cellStart, end));
            else
                rows.RemoveAt(rows.Count - 1);
            return rows;
        }

        /// <summary>A {…} group gives its content; otherwise the one atom that follows.</summary>
        private void ParseArgument(ref int pos, int end, RowNode into, int depth)
        {
            // A group's content goes straight into the target row without a nested RowNode.
            // Without braces, exactly one atom is read, so \frac12 gets 1 and 2 because every
            // digit is its own Char token.
            if (pos >= end)
                throw new FormatException("A command is missing its argument.");
            if (_tokens[pos].Kind == TokenKind.OpenBrace)
            {
                ParseRow(pos + 1, _match[pos], into, depth + 1);
                pos = _match[pos] + 1;
                return;
            }

            // A bare ^ or _ cannot act as an argument, so, for example, \frac^2 fails.
            if (_tokens[pos].Kind is TokenKind.Superscript or TokenKind.Subscript)
                throw new FormatException("A script is missing its argument.");
            ParseAtom(ref pos, end, into, depth + 1);
        }

        /// <summary>The raw text of a {…} argument that holds only characters (for \text, \mathrm, …).</summary>
        private string ReadPlainArgument(ref int pos, int end)
        {
            if (pos >= end)
                throw new FormatException("A command is missing its argument.");
            // A single Char is accepted, as in \mathbb R. A raw text argument is unescaped. A
            // braced group may hold only characters, symbol commands and \textbackslash, and its
            // spaces are already gone because the tokenizer skipped them.
            if (_tokens[pos].Kind == TokenKind.Char)
                return _tokens[pos++].Text;
            if (_tokens[pos].Kind == TokenKind.TextArgument)
                return UnescapeText(_tokens[pos++].Text);
            if (_tokens[pos].Kind != TokenKind.OpenBrace)
                throw new FormatException("A text command needs a {…} argument.");
            var close = _match[pos];
            var sb = new StringBuilder();
            for (var i = pos + 1; i < close; i++)
            {
                var token = _tokens[i];
                if (token.Kind == TokenKind.Char)
                    sb.Append(token.Text);
                else if (token.Kind == TokenKind.Command && LatexSymbols.SymbolOf.TryGetValue(token.Text, out var symbol))
                    sb.Append(symbol);
                else if (token.Kind == TokenKind.Command && token.Text is "textbackslash")
                    sb.Append('\\');
                else
                    throw new FormatException("Formatted text holds more than plain text.");
            }

            pos = close + 1;
            return sb.ToString();
        }

        /// <summary>
        /// The index of the bare closer that pairs with an opener just before <paramref name="from"/>,
        /// skipping groups, \left…\right and environments; -1 when there is none before
        /// <paramref name="end"/>.
        /// </summary>
        private int FindBare(int from, int end, string open, string close)
        {
            // Groups and environments are skipped through their match, and \left is skipped past
            // its \right and the delimiter after it. Depth counts nested bare openers of the same
            // kind. The closer test runs first, so when opener and closer are the same, as with
            // "|", the first one at depth zero closes.
            var depth = 0;
            for (var i = from; i < end; i++)
            {
                var token = _tokens[i];
                switch (token.Kind)
                {
                    case TokenKind.OpenBrace or TokenKind.Begin:
                        i = _match[i];
                        continue;
                    case TokenKind.Left:
                        i = _match[i] + 1;
                        continue;
                }

                // Commands are compared with their backslash restored, and any other kind of token
                // never matches.
                var text = token.Kind == TokenKind.Command ? "\\" + token.Text : token.Kind == TokenKind.Char ? token.Text : null;
                if (text == close && depth == 0)
                    return i;
                if (text == close)
                    depth--;
                else if (text == open)
                    depth++;
            }

            return -1;
        }

        private FenceNode Fence(char open, char close, int start, int end, int depth)
        {
            var fence = new FenceNode(open, close);
            ParseRow(start, end, fence.Content, depth + 1);
            return fence;
        }

        private bool IsChar(int pos, string text) => _tokens[pos].Kind == TokenKind.Char && _tokens[pos].Text == text;

        private static char DelimiterOf(Token token)
        {
            // ASCII delimiters are kept as they are, except that < and > become angle brackets.
            // '.' passes through as the "no delimiter" mark.
            if (token.Kind == TokenKind.Char && token.Text.Length == 1 && "()[]|./<>".Contains(token.Text[0]))
                return token.Text[0] switch { '<' => '⟨', '>' => '⟩', var c => c };
            if (token.Kind == TokenKind.Char && token.Text is "⟨" or "⟩" or "‖")
                return token.Text[0];
            if (token.Kind == TokenKind.Command && LatexSymbols.DelimiterCommands.TryGetValue(token.Text, out var delimiter))
                return delimiter;
            throw new FormatException($"'{Describe(token)}' is not a delimiter.");
        }

        private static MathNode ToBox(RowNode content)
        {
            // A child that is not a text node gives null. That makes the list match none of the
            // patterns below, so such content is kept as a row.
            var texts = content.Children.Select(c => (c as TextNode)?.Text).ToList();
            if (texts.Count == 0)
                return new BoxNode(OrbitalKind.Empty);
            if (texts is ["↑"])
                return new BoxNode(OrbitalKind.Up);
            if (texts is ["↑", "↓"])
                return new BoxNode(OrbitalKind.Pair);
            // Any other boxed content is kept without its box.
            return content;
        }

        /// <summary>
        /// Rebuilds a token's LaTeX spelling for error messages.
        /// </summary>
        private static string Describe(Token token) => token.Kind switch
        {
            TokenKind.Command => "\\" + token.Text,
            TokenKind.Left => @"\left",
            TokenKind.Right => @"\right",
            TokenKind.Begin => @"\begin{" + token.Text + "}",
            TokenKind.End => @"\end{" + token.Text + "}",
            _ => token.Text,
        };
    }

    private static void MoveChildren(RowNode from, RowNode to)
    {
        // The children are copied to a list before the source row is cleared, and they are added
        // to the target in their original order.
        var children = from.Children.ToList();
        from.Children.Clear();
        foreach (var child in children)
            to.Add(child);
    }
}
