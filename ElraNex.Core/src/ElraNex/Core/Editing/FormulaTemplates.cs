/*
 * Turns a template id into a newly built tree of math nodes, paired with the row inside that tree
 * where the caret should go. TryBuild maps each id through a switch to a private builder. Each
 * builder creates fresh nodes through the helpers Slot, T, Row, Fence and Pow, so two calls never
 * share nodes. Several ids reuse the same builder, for example "an-lim" and "lim-xa", or
 * "geo-line" and "lim-asy-o". The two records pair ids with titles and previews; the builder
 * itself never reads them.
 */
using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

public sealed record FormulaTemplateTopic(string Id, string Title);

public sealed record FormulaTemplateDefinition(
    string Id,
    string TopicId,
    string Title,
    string Preview);

/// <summary>
/// Math formula templates. Each template builds a fresh MathNode tree
/// where the "active" slot gets focus for immediate keyboard input.
/// </summary>
public static class FormulaTemplateBuilder
{
    /// <summary>
    /// Returns false for an unrecognised id and leaves both outputs null. Otherwise it returns a
    /// root and a focus row that is always part of that root. For example, "sys-3x3" gives a 3×1
    /// MatrixNode whose focus is the cell at (0, 0).
    /// </summary>
    public static bool TryBuild(string templateId, out MathNode? root, out RowNode? focusSlot)
    {
        // The out parameters must be assigned on every path, so they are cleared first; the early
        // return for an unknown id then reports null for both.
        root = null;
        focusSlot = null;
        (MathNode, RowNode)? pair = templateId switch
        {
            // Equations and inequalities
            "eq-first" => EqFirst(),
            "eq-second" => EqSecond(),
            "eq-generic" => EqGeneric(),
            "eq-proportion" => EqProportion(),
            "sys-2x2" => SysBrace(2),
            "sys-3x3" => SysBrace(3),
            "sys-4x4" => SysBrace(4),
            "sys-2x2-linear" => SysLinear2x2(),
            "ineq-ge" => Ineq("≥", "0"),
            "ineq-le" => Ineq("≤", "0"),
            "ineq-between" => Compare("≤"),
            "ineq-sign" => SignStudy(),
            // Analytic geometry
            "geo-point" => PointP(),
            "geo-line" => LineYmxq(),
            "geo-distance" => Distance(),
            // Analysis
            "an-lim" => LimitTo(),
            "an-deriv" => Derivative(),
            "an-int" => LargeOp("∫"),
            "an-sum" => LargeOp("Σ"),
            "an-fprime" => FPrime(),
            // Limits
            "lim-xa" => LimitTo(),
            "lim-xa-eq" => LimitToEquals(),
            "lim-right" => LimitSide("+"),
            "lim-left" => LimitSide("−"),
            "lim-pinf" => LimitInfinity("+∞"),
            "lim-ninf" => LimitInfinity("−∞"),
            "lim-cont" => LimitContinuity(),
            "lim-form-00" => FormFraction("0", "0"),
            "lim-form-ii" => FormFraction("∞", "∞"),
            "lim-form-0i" => FormRow(T("0"), T("·"), T("∞")),
            "lim-form-ii-diff" => FormRow(T("∞"), T("−"), T("∞")),
            "lim-form-1i" => FormPower("1", "∞"),
            "lim-form-00p" => FormPower("0", "0"),
            "lim-form-i0" => FormPower("∞", "0"),
            "lim-asy-h" => AsymptoteY(),
            "lim-asy-v" => AsymptoteX(),
            "lim-asy-o" => LineYmxq(),
            // Trigonometry and logarithms
            "trig-sin" => Func("sin"),
            "trig-cos" => Func("cos"),
            "trig-tan" => Func("tan"),
            "trig-identity" => TrigIdentity(),
            "log-ln" => Func("ln"),
            "log-log" => Func("log"),
            "log-base" => LogBase(),
            "log-exp" => ExpE(),
            // Logic
            "logic-and" => Binary("∧"),
            "logic-or" => Binary("∨"),
            "logic-implies" => Binary("⇒"),
            "logic-iff" => Binary("⇔"),
            "logic-forall" => Quantifier("∀"),
            "logic-exists" => Quantifier("∃"),
            _ => null,
        };

        // The nullable tuple is null only when the switch falls through to its default arm.
        if (pair is null) return false;
        root = pair.Value.Item1;
        focusSlot = pair.Value.Item2;
        return true;
    }

    // ---- Equations and inequalities ----

    private static (MathNode, RowNode) EqFirst()
    {
        // Builds [a]x + [b] = [c], with the caret in the first coefficient slot.
        var a = Slot(); var b = Slot(); var c = Slot();
        var root = Row(a, T("x"), T("+"), b, T("="), c);
        return (root, a);
    }

    private static (MathNode, RowNode) EqSecond()
    {
        var a = Slot(); var b = Slot(); var c = Slot();
        // The squared term x² is filled in already, so the user starts typing in the leading
        // coefficient.
        var pow = Pow("x", "2");
        var root = Row(a, pow, T("+"), b, T("x"), T("+"), c, T("="), T("0"));
        return (root, a);
    }

    private static (MathNode, RowNode) EqGeneric()
    {
        var a = Slot(); var b = Slot();
        var root = Row(a, T("="), b);
        return (root, a);
    }

    private static (MathNode, RowNode) EqProportion()
    {
        var a = Slot(); var b = Slot(); var c = Slot(); var d = Slot();
        var root = Row(a, T(":"), b, T("="), c, T(":"), d);
        return (root, a);
    }

    /// <summary>
    /// Brace-fenced matrix with one row per equation and a single column, focus on the first cell.
    /// </summary>
    private static (MathNode, RowNode) SysBrace(int equations)
    {
        var matrix = new MatrixNode(equations, 1, '{', '.');
        return (matrix, matrix.Cell(0, 0));
    }

    private static (MathNode, RowNode) SysLinear2x2()
    {
        // Builds the same 2×1 brace system as SysBrace(2), but prefilled with two linear
        // equations.
        var matrix = new MatrixNode(2, 1, '{', '.');
        FillLinearEq(matrix.Cell(0, 0), "x", "y");
        FillLinearEq(matrix.Cell(1, 0), "x", "y");
        // FillLinearEq appends slot a first, so Children[0] is that empty slot. If the first child
        // is not a RowNode, the cast gives null and focus falls back to the cell itself.
        var focus = (matrix.Cell(0, 0).Children[0] as RowNode) ?? matrix.Cell(0, 0);
        return (matrix, focus);
    }

    /// <summary>
    /// Appends [a]v1 + [b]v2 = [c] after anything already in the cell. Called with "x" and "y", it
    /// yields [a]x + [b]y = [c].
    /// </summary>
    private static void FillLinearEq(RowNode cell, string v1, string v2)
    {
        var a = Slot(); var b = Slot(); var c = Slot();
        cell.Add(a);
        cell.Add(T(v1));
        cell.Add(T("+"));
        cell.Add(b);
        cell.Add(T(v2));
        cell.Add(T("="));
        cell.Add(c);
    }

    private static (MathNode, RowNode) Ineq(string op, string rhs)
    {
        // The right-hand side is fixed text, for example "≥ 0", so the left side is the only slot.
        var a = Slot();
        var root = Row(a, T(op), T(rhs));
        return (root, a);
    }

    private static (MathNode, RowNode) Compare(string op)
    {
        // Unlike Ineq, both sides are slots, giving [a] ≤ [b].
        var a = Slot(); var b = Slot();
        var root = Row(a, T(op), b);
        return (root, a);
    }

    private static (MathNode, RowNode) SignStudy()
    {
        var f = Slot();
        // Produces f([slot]) ≥ 0, with the caret inside the parentheses.
        var root = Row(T("f"), Fence('(', ')', f), T("≥"), T("0"));
        return (root, f);
    }

    // ---- Analytic geometry ----

    private static (MathNode, RowNode) PointP()
    {
        var x = Slot(); var y = Slot();
        // The two coordinate slots sit inside one parenthesis fence, separated by a ";" text node.
        var coord = Fence('(', ')', x, T(";"), y);
        var root = Row(T("P"), coord);
        return (root, x);
    }

    private static (MathNode, RowNode) LineYmxq()
    {
        // Builds y = [m]x + [q], with focus on the slope slot.
        var m = Slot(); var q = Slot();
        var root = Row(T("y"), T("="), m, T("x"), T("+"), q);
        return (root, m);
    }

    private static (MathNode, RowNode) Distance()
    {
        var d = Slot();
        var root = Row(T("d"), T("="), d);
        return (root, d);
    }

    // ---- Limits ----

    private static (MathNode, RowNode) LimitTo()
    {
        // The body slot is added after the subscript but does not get focus; the caret starts at
        // the target value after "x →".
        var value = Slot(); var body = Slot();
        var sub = LimSub(T("x"), T("→"), value);
        var root = Row(sub, body);
        return (root, value);
    }

    private static (MathNode, RowNode) LimitToEquals()
    {
        var value = Slot(); var body = Slot(); var eqRhs = Slot();
        var sub = LimSub(T("x"), T("→"), value);
        var root = Row(sub, body, T("="), eqRhs);
        return (root, value);
    }

    private static (MathNode, RowNode) LimitSide(string side)
    {
        var value = Slot(); var body = Slot();
        // The target slot becomes the base of a power whose exponent is the side sign. The index
        // then reads x → [a]⁺ or x → [a]⁻.
        var pw = new PowerNode();
        pw.Base.Add(value);
        pw.Exponent.Add(T(side));
        var sub = LimSub(T("x"), T("→"), pw);
        var root = Row(sub, body);
        return (root, value);
    }

    private static (MathNode, RowNode) LimitInfinity(string infinity)
    {
        // The approach value here is a fixed infinity, so no value slot exists and focus goes to
        // the body.
        var body = Slot();
        var sub = LimSub(T("x"), T("→"), T(infinity));
        var root = Row(sub, body);
        return (root, body);
    }

    private static (MathNode, RowNode) LimitContinuity()
    {
        var a = Slot(); var value = Slot();
        var sub = LimSub(T("x"), T("→"), a);
        // Builds lim f(x) = f([value]). The approach slot a gets focus; the value slot inside the
        // second fence comes next.
        var left = Row(T("f"), Fence('(', ')', T("x")));
        var right = Row(T("f"), Fence('(', ')', value));
        var root = Row(sub, left, T("="), right);
        return (root, a);
    }

    private static (MathNode, RowNode) FormFraction(string num, string den)
    {
        // No empty slot is created here. The returned focus is the numerator row, which already
        // holds its text.
        var frac = new FractionNode();
        frac.Numerator.Add(T(num));
        frac.Denominator.Add(T(den));
        return (frac, frac.Numerator);
    }

    private static (MathNode, RowNode) FormRow(params MathNode[] parts)
    {
        var body = Slot();
        // The body slot is appended after the given parts. For example, (0, ·, ∞) becomes 0 · ∞
        // [body], with focus on body.
        var root = Row(parts.Concat(new[] { body }).ToArray());
        return (root, body);
    }

    private static (MathNode, RowNode) FormPower(string bas, string exp)
    {
        // Both base and exponent are prefilled, and focus goes to the base row.
        var pw = new PowerNode();
        pw.Base.Add(T(bas));
        pw.Exponent.Add(T(exp));
        return (pw, pw.Base);
    }

    private static (MathNode, RowNode) AsymptoteY()
    {
        var coef = Slot();
        var root = Row(T("y"), T("="), coef);
        return (root, coef);
    }

    private static (MathNode, RowNode) AsymptoteX()
    {
        var coef = Slot();
        var root = Row(T("x"), T("="), coef);
        return (root, coef);
    }

    /// <summary>
    /// Index parts are appended in the order given, so the subscript reads for example "x → [a]".
    /// </summary>
    private static SubscriptNode LimSub(params MathNode[] indexParts)
    {
        var sub = new SubscriptNode();
        sub.Base.Add(T("lim"));
        foreach (var p in indexParts) sub.Index.Add(p);
        return sub;
    }

    // ---- Analysis ----

    private static (MathNode, RowNode) Derivative()
    {
        // The fraction d/dx is fixed text, followed by a body slot that takes the caret.
        var frac = new FractionNode();
        frac.Numerator.Add(T("d"));
        frac.Denominator.Add(T("dx"));
        var body = Slot();
        var root = Row(frac, body);
        return (root, body);
    }

    /// <summary>
    /// The symbol sits in the base of a subscript node, and that subscript node is itself the base
    /// of a power node. The exponent row stays empty, and the subscript's index row is returned as
    /// focus.
    /// </summary>
    internal static (MathNode, RowNode) LargeOp(string symbol)
    {
        var sub = new SubscriptNode();
        sub.Base.Add(T(symbol));
        var pw = new PowerNode();
        pw.Base.Add(sub);
        return (pw, sub.Index);
    }

    private static (MathNode, RowNode) FPrime()
    {
        var body = Slot();
        var pw = new PowerNode();
        pw.Base.Add(T("f"));
        // The prime is placed as the power's exponent on "f".
        pw.Exponent.Add(T("'"));
        var root = Row(pw, Fence('(', ')', T("x")), T("="), body);
        return (root, body);
    }

    // ---- Trigonometry and logarithms ----

    private static (MathNode, RowNode) Func(string name)
    {
        var arg = Slot();
        var root = Row(T(name), Fence('(', ')', arg));
        return (root, arg);
    }

    private static (MathNode, RowNode) LogBase()
    {
        var arg = Slot();
        // The caret starts in the subscript index under "log"; the argument slot inside the
        // parentheses comes after it.
        var sub = new SubscriptNode();
        sub.Base.Add(T("log"));
        var fence = Fence('(', ')', arg);
        var root = Row(sub, fence);
        return (root, sub.Index);
    }

    private static (MathNode, RowNode) ExpE()
    {
        // Yields e with an empty exponent row that receives focus.
        var pw = new PowerNode();
        pw.Base.Add(T("e"));
        return (pw, pw.Exponent);
    }

    private static (MathNode, RowNode) TrigIdentity()
    {
        var x = Slot();
        var y = Slot();
        // Each power's base row holds both the function name and its fenced argument, so the
        // exponent applies to all of sin(x). Focus is x; y is a separate slot in the cosine.
        var sin2 = new PowerNode();
        sin2.Base.Add(T("sin"));
        sin2.Base.Add(Fence('(', ')', x));
        sin2.Exponent.Add(T("2"));
        var cos2 = new PowerNode();
        cos2.Base.Add(T("cos"));
        cos2.Base.Add(Fence('(', ')', y));
        cos2.Exponent.Add(T("2"));
        var root = Row(sin2, T("+"), cos2, T("="), T("1"));
        return (root, x);
    }

    // ---- Logic ----

    private static (MathNode, RowNode) Binary(string op)
    {
        // Gives [a] op [b] for the logical connectives, with focus on the left operand.
        var a = Slot(); var b = Slot();
        var root = Row(a, T(op), b);
        return (root, a);
    }

    private static (MathNode, RowNode) Quantifier(string q)
    {
        // The quantifier symbol is fixed, followed by one slot for the bound variables, which
        // takes focus.
        var vars = Slot();
        var root = Row(T(q), vars);
        return (root, vars);
    }

    /// <summary>
    /// Every call returns a new empty RowNode, so each slot a builder returns as focus belongs only
    /// to that builder's tree.
    /// </summary>
    private static RowNode Slot() => new();
    private static TextNode T(string text) => new(text);

    private static PowerNode Pow(string bas, string exp)
    {
        var pw = new PowerNode();
        pw.Base.Add(T(bas));
        pw.Exponent.Add(T(exp));
        return pw;
    }

    /// <summary>
    /// Content nodes are appended inside the fence in argument order; the delimiters come from the
    /// open and close characters.
    /// </summary>
    private static FenceNode Fence(char open, char close, params MathNode[] content)
    {
        var f = new FenceNode(open, close);
        foreach (var c in content) f.Content.Add(c);
        return f;
    }

    /// <summary>
    /// Children are appended in argument order, which sets the left-to-right order of the row.
    /// </summary>
    private static RowNode Row(params MathNode[] children)
    {
        var r = new RowNode();
        foreach (var c in children) r.Add(c);
        return r;
    }
}
