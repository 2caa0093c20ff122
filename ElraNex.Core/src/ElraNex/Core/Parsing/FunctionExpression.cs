using System.Globalization;

namespace ElraNex.Core.Parsing;

/// <summary>
/// A real function of x parsed from text such as "2x^2 - 3x + 1", "sin(x)/x" or "sqrt(abs x)".
/// Operators: + - * / ^ (right-associative, binding tighter than a leading minus, so -x^2 is
/// -(x^2)), parentheses, and multiplication written by juxtaposition (2x, 3(x+1), (x-1)(x+1),
/// x sin x). Functions: sin cos tan sqrt log (base 10) ln exp abs, with or without parentheses
/// around their argument. Constants: pi (π) and e. A decimal comma is read like a point.
/// </summary>
public sealed class FunctionExpression
{
    private readonly Func<double, double> _evaluate;

    private FunctionExpression(Func<double, double> evaluate) => _evaluate = evaluate;

    /// <summary>The value at x; NaN or an infinity where the function is undefined.</summary>
    public double Evaluate(double x) => _evaluate(x);

    public static bool TryParse(string? text, out FunctionExpression function, out string error)
    {
        function = new FunctionExpression(_ => double.NaN);
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "The expression is empty.";
            return false;
        }

        try
        {
            var parser = new Parser(Tokenize(text));
            var body = parser.ParseExpression();
            parser.ExpectEnd();
            function = new FunctionExpression(body);
            error = string.Empty;
            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private enum TokenKind { Number, Name, Operator, Open, Close }

    private readonly record struct Token(TokenKind Kind, string Text, double Value = 0);

    private static readonly HashSet<string> Functions = ["sin", "cos", "tan", "sqrt", "log", "ln", "exp", "abs"];

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (char.IsDigit(c) || (c is '.' or ',' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
            {
                var start = i;
                while (i < text.Length && (char.IsDigit(text[i]) || (text[i] is '.' or ',' && i + 1 < text.Length && char.IsDigit(text[i + 1]))))
                {
                    i++;
                }

                var literal = text[start..i].Replace(',', '.');
                if (!double.TryParse(literal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
                {
                    throw new FormatException($"'{literal}' is not a number.");
                }

                tokens.Add(new Token(TokenKind.Number, literal, value));
            }
            else if (char.IsLetter(c))
            {
                var start = i;
                while (i < text.Length && char.IsLetter(text[i]))
                {
                    i++;
                }

                // A run of letters is read as a sequence of known names, so "xsin" is x · sin.
                var word = text[start..i].ToLowerInvariant();
                var at = 0;
                while (at < word.Length)
                {
                    var name = new[] { "sqrt", "sin", "cos", "tan", "log", "exp", "abs", "ln", "pi", "π", "x", "e" }
                        .FirstOrDefault(n => string.CompareOrdinal(word, at, n, 0, n.Length) == 0)
                        ?? throw new FormatException($"Unknown name '{word[at..]}'.");
                    tokens.Add(new Token(TokenKind.Name, name == "π" ? "pi" : name));
                    at += name.Length;
                }
            }
            else
            {
                tokens.Add(c switch
                {
                    '+' => new Token(TokenKind.Operator, "+"),
                    '-' or '−' => new Token(TokenKind.Operator, "-"),
                    '*' or '·' or '×' => new Token(TokenKind.Operator, "*"),
                    '/' or '÷' => new Token(TokenKind.Operator, "/"),
                    '^' => new Token(TokenKind.Operator, "^"),
                    '(' => new Token(TokenKind.Open, "("),
                    ')' => new Token(TokenKind.Close, ")"),
                    _ => throw new FormatException($"Unexpected character '{c}'."),
                });
                i++;
            }
        }

        return tokens;
    }

    private sealed class Parser(List<Token> tokens)
    {
        private int _position;

        private Token? Peek => _position < tokens.Count ? tokens[_position] : null;

        public void ExpectEnd()
        {
            if (Peek is { } extra)
            {
                throw new FormatException($"Unexpected '{extra.Text}'.");
            }
        }

        // expression := term (('+' | '-') term)*
        public Func<double, double> ParseExpression()
        {
            var left = ParseTerm();
            while (Peek is { Kind: TokenKind.Operator, Text: "+" or "-" } op)
            {
                _position++;
                var right = ParseTerm();
                var l = left;
                left = op.Text == "+" ? x => l(x) + right(x) : x => l(x) - right(x);
            }

            return left;
        }

        // term := signed (('*' | '/') signed | signed-without-operator)*
        private Func<double, double> ParseTerm()
        {
            var left = ParseSigned();
            while (true)
            {
                var l = left;
                if (Peek is { Kind: TokenKind.Operator, Text: "*" or "/" } op)
                {
                    _position++;
                    var right = ParseSigned();
                    left = op.Text == "*" ? x => l(x) * right(x) : x => l(x) / right(x);
                }
                else if (Peek is { Kind: TokenKind.Number or TokenKind.Name or TokenKind.Open })
                {
                    var right = ParsePower();
                    left = x => l(x) * right(x);
                }
                else
                {
                    return left;
                }
            }
        }

        // signed := ('+' | '-') signed | power
        private Func<double, double> ParseSigned()
        {
            if (Peek is { Kind: TokenKind.Operator, Text: "+" or "-" } op)
            {
                _position++;
                var operand = ParseSigned();
                return op.Text == "-" ? x => -operand(x) : operand;
            }

            return ParsePower();
        }

        // power := primary ('^' signed)?
        private Func<double, double> ParsePower()
        {
            var baseValue = ParsePrimary();
            if (Peek is { Kind: TokenKind.Operator, Text: "^" })
            {
                _position++;
                var exponent = ParseSigned();
                return x => Math.Pow(baseValue(x), exponent(x));
            }

            return baseValue;
        }

        private Func<double, double> ParsePrimary()
        {
            var token = Peek ?? throw new FormatException("The expression ends too early.");
            _position++;
            switch (token.Kind)
            {
                case TokenKind.Number:
                    var value = token.Value;
                    return _ => value;
                case TokenKind.Open:
                    var inner = ParseExpression();
                    if (Peek is not { Kind: TokenKind.Close })
                    {
                        throw new FormatException("A ')' is missing.");
                    }

                    _position++;
                    return inner;
                case TokenKind.Name when token.Text == "x":
                    return x => x;
                case TokenKind.Name when token.Text == "pi":
                    return _ => Math.PI;
                case TokenKind.Name when token.Text == "e":
                    return _ => Math.E;
                case TokenKind.Name when Functions.Contains(token.Text):
                    // A bracketed argument is the whole argument, so sin(x)^2 is (sin x)^2.
                    // Otherwise it binds like a power: sin x^2 is sin(x^2), sin 2x is sin(2)·x.
                    var argument = Peek is { Kind: TokenKind.Open } ? ParsePrimary() : ParsePower();
                    Func<double, double> f = token.Text switch
                    {
                        "sin" => Math.Sin,
                        "cos" => Math.Cos,
                        "tan" => Math.Tan,
                        "sqrt" => Math.Sqrt,
                        "log" => Math.Log10,
                        "ln" => Math.Log,
                        "exp" => Math.Exp,
                        _ => Math.Abs,
                    };
                    return x => f(argument(x));
                default:
                    throw new FormatException($"Unexpected '{token.Text}'.");
            }
        }
    }
}
