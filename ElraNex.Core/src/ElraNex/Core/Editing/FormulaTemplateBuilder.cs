/*
 * Turns a palette template id into a newly built MathNode tree and picks the RowNode where the
 * caret should start. TryBuild maps the id to one private builder. Each builder returns a (root,
 * slot) tuple, and TryBuild copies that tuple into its out parameters. The builders compose trees
 * from the small helpers R, T, Pow, Fence and Lim. Every call allocates fresh nodes, so two calls
 * share no state and one result can be edited without touching another.
 */
using System.Linq;
using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

// Builds a palette template's MathNode tree + the caret-target slot.
public static class FormulaTemplateBuilder
{
    /// <summary>
    /// Returns false with both outs null for an unrecognised id. Several ids share one builder:
    /// "an-lim" and "lim-xa" both use LimitHint, "geo-line" and "lim-asy-o" both use LineHint, and
    /// "log-ln" and "log-log" reuse Trig.
    /// </summary>
    public static bool TryBuild(string templateId,
        out MathNode root, out RowNode focusSlot)
    {
        // C# requires out parameters to be assigned on every path, including the early false
        // return below.
        root = null; focusSlot = null;
        (MathNode root, RowNode slot)? built = templateId switch
        {
            // ---- equations (等式) ----
            "eq-first"        => First(),
            "eq-second"       => Second(),
            "eq-generic"      => Generic(),
            "eq-proportion"   => Proportion(),
            "sys-2x2"         => System(2),
            "sys-3x3"         => System(3),
            "sys-4x4"         => System(4),
            "sys-2x2-linear"  => SystemLinear(),

            // ---- inequalities (不等式) ----
            "ineq-ge"         => InequalityRel("≥", "0"),
            "ineq-le"         => InequalityRel("≤", "0"),
            "ineq-between"    => InequalityBetween("≤"),
            "ineq-sign"       => InequalitySign(),

            // ---- analytic geometry hints (解析几何) ----
            "geo-point"       => PointHint(),
            "geo-line"        => LineHint(),
            "geo-distance"    => DistanceHint(),

            // ---- analysis / calculus hints (分析) ----
            "an-lim"          => LimitHint(),
            "an-deriv"        => DerivativeHint(),
            "an-int"          => BigOpHint("∫"),
            "an-sum"          => BigOpHint("Σ"),
            "an-fprime"       => DerivativeNotationHint(),

            // ---- limit (极限) ----
            "lim-xa"          => LimitHint(),
            "lim-xa-eq"       => LimitEquals(),
            "lim-right"       => LimitOneSided("+"),
            "lim-left"        => LimitOneSided("−"),
            "lim-pinf"        => LimitApproach("+∞"),
            "lim-ninf"        => LimitApproach("−∞"),
            "lim-cont"        => LimitContinuity(),
            "lim-form-00"     => IndeterminateForm("0", "0"),
            "lim-form-ii"     => IndeterminateForm("∞", "∞"),
            "lim-form-0i"     => IndeterminateWithSlot(T("0"), T("·"), T("∞")),
            "lim-form-ii-diff" => IndeterminateWithSlot(T("∞"), T("−"), T("∞")),
            "lim-form-1i"     => ExpForm("1", "∞"),
            "lim-form-00p"    => ExpForm("0", "0"),
            "lim-form-i0"     => ExpForm("∞", "0"),
            "lim-asy-h"       => AsymptoteH(),
            "lim-asy-v"       => AsymptoteV(),
            "lim-asy-o"       => LineHint(),

            // ---- trigonometry (三角函数) ----
            "trig-sin"        => Trig("sin"),
            "trig-cos"        => Trig("cos"),
            "trig-tan"        => Trig("tan"),
            "trig-identity"   => TrigIdentity(),

            // ---- logarithms and exponentials (对数与指数) ----
            "log-ln"          => Trig("ln"),
            "log-log"         => Trig("log"),
            "log-base"        => LogB(),
            "log-exp"         => ExpE(),

            // ---- logic / proof formatting (逻辑与证明) ----
            "logic-and"       => LogicBinary("∧"),
            "logic-or"        => LogicBinary("∨"),
            "logic-implies"   => LogicBinary("⇒"),
            "logic-iff"       => LogicBinary("⇔"),
            "logic-forall"    => LogicQuantifier("∀"),
            "logic-exists"    => LogicQuantifier("∃"),
            _ => null
        };
        // Only the default arm yields null, so a null here means the id matched no case.
        if (!built.HasValue) return false;
        root = built.Value.root; focusSlot = built.Value.slot;
        return true;
    }

    // -- equations --

    // linear: _ x + _ = _
    private static (MathNode, RowNode) First()
    {
        // The empty coef row sits after "+", which gives Row[n, x, +, coef, =, k]; the caret
        // starts on the leading coefficient n.
        var n = R(); var coef = R(); var k = R();
        return (R(n, T("x"), T("+"), coef, T("="), k), n);
    }

    // quadratic: a x² + b x + c = 0
    private static (MathNode, RowNode) Second()
    {
        var a = R(); var b = R(); var c = R();
        // x² is a PowerNode with fixed text in both base and exponent, so only a, b and c are
        // editable.
        var x2 = Pow("x", "2");
        return (R(a, x2, T("+"), b, T("x"), T("+"), c, T("="), T("0")), a);
    }

    // generic equation: left = right
    private static (MathNode, RowNode) Generic()
    {
        var left = R(); var right = R();
        return (R(left, T("="), right), left);
    }

    // proportion: a : b = c : d
    private static (MathNode, RowNode) Proportion()
    {
        var a = R(); var b = R(); var c = R(); var d = R();
        return (R(a, T(":"), b, T("="), c, T(":"), d), a);
    }

    // an n-row system — a one-column matrix with a braces fence; the
    // anchor element is the first slot so the palette can route the
    // caret onto it.
    private static (MathNode, RowNode) System(int n)
    {
        // The matrix has n rows and one column, so "sys-3x3" yields three stacked cells. The caret
        // goes to the top cell.
        var m = new MatrixNode(n, 1, '{', '.');
        return (m, m.Cell(0, 0));
    }

    // 2 x 2 linear system, each row filled as "_x + _y = _".
    private static (MathNode, RowNode) SystemLinear()
    {
        var m = new MatrixNode(2, 1, '{', '.');
        FillLinearPair(m.Cell(0, 0), "x", "y");
        FillLinearPair(m.Cell(1, 0), "x", "y");
        // Children[0] of the first cell is the coef row that FillLinearPair added first, so the
        // caret lands on the x-coefficient of the first equation. The cell itself is used only if
        // that child is not a RowNode.
        var anchor = (m.Cell(0, 0).Children[0] as RowNode) ?? m.Cell(0, 0);
        return (m, anchor);
    }

    /// <summary>
    /// Appends seven children in order (coef, v1, "+", coef2, v2, "=", k) after whatever the row
    /// already holds.
    /// </summary>
    private static void FillLinearPair(RowNode eq, string v1, string v2)
    {
        var coef = R();
        var coef2 = R(); var k = R();
        eq.Add(coef);
        eq.Add(T(v1));
        eq.Add(T("+"));
        eq.Add(coef2);
        eq.Add(T(v2));
        eq.Add(T("="));
        eq.Add(k);
    }

    // -- inequalities --
    private static (MathNode, RowNode) InequalityRel(string rel, string rhs)
    {
        // The right-hand side is fixed text, such as "0" for "ineq-ge", so left is the only slot.
        var left = R();
        return (R(left, T(rel), T(rhs)), left);
    }

    private static (MathNode, RowNode) InequalityBetween(string rel)
    {
        // Gives two slots around a single relation, with the caret on the left one.
        var left = R(); var right = R();
        return (R(left, T(rel), right), left);
    }

    private static (MathNode, RowNode) InequalitySign()
    {
        var expr = R();
        // The editable expression sits inside the parentheses of f(…), and the caret goes there.
        return (R(T("f"), Fence('(', ')', expr), T("≥"), T("0")), expr);
    }

    // -- analytic geometry hints --
    private static (MathNode, RowNode) PointHint()
    {
        var x = R(); var y = R();
        // The two coordinate slots are separated by a ";" text node inside one fence.
        var tuple = Fence('(', ')', x, T(";"), y);
        return (R(T("P"), tuple), x);
    }

    private static (MathNode, RowNode) LineHint()
    {
        var slope = R(); var intercept = R();
        // The caret starts on the slope, and the intercept is the second slot.
        return (R(T("y"), T("="), slope, T("x"), T("+"), intercept), slope);
    }

    private static (MathNode, RowNode) DistanceHint()
    {
        var value = R();
        return (R(T("d"), T("="), value), value);
    }

    // -- analysis hints --
    // limit-as-x-tends-to-a (极限 ::= 𝒍𝒊𝒎 正文 下标栏 x → a): lim written
    // as Row[Subscript(lim, index = x → a), body].
    private static (MathNode, RowNode) LimitHint()
    {
        var a = R(); var expr = R();
        // The target a sits in the subscript index after the fixed "x →", and the caret goes to it
        // before the body.
        var head = Lim(T("x"), T("→"), a);
        return (R(head, expr), a);
    }

    // -- limit hints --
    private static (MathNode, RowNode) LimitEquals()
    {
        var a = R(); var expr = R(); var value = R();
        var head = Lim(T("x"), T("→"), a);
        return (R(head, expr, T("="), value), a);
    }

    private static (MathNode, RowNode) LimitOneSided(string side)
    {
        var a = R(); var expr = R();
        // The side sign is placed as an exponent over a, so "lim-right" reads x → a⁺. The caret
        // lands on a inside the power's base.
        var target = new PowerNode();
        target.Base.Add(a);
        target.Exponent.Add(T(side));
        var head = Lim(T("x"), T("→"), target);
        return (R(head, expr), a);
    }

    private static (MathNode, RowNode) LimitApproach(string infinite)
    {
        var expr = R();
        // The approach target is fixed text such as "+∞", leaving the body as the only slot for
        // the caret.
        var head = Lim(T("x"), T("→"), T(infinite));
        return (R(head, expr), expr);
    }

    private static (MathNode, RowNode) LimitContinuity()
    {
        var a = R(); var expr = R();
        var head = Lim(T("x"), T("→"), a);
        // f(x) holds fixed text. f(expr) on the right holds the editable slot, but the caret still
        // starts on a.
        var fx = R(T("f"), Fence('(', ')', T("x")));
        var fa = R(T("f"), Fence('(', ')', expr));
        return (R(head, fx, T("="), fa), a);
    }

    private static (MathNode, RowNode) IndeterminateForm(string numerator, string denominator)
    {
        // Numerator and denominator hold only fixed text. The returned slot is the Numerator row,
        // which already contains the text.
        var fraction = new FractionNode();
        fraction.Numerator.Add(T(numerator));
        fraction.Denominator.Add(T(denominator));
        return (fraction, fraction.Numerator);
    }

    private static (MathNode, RowNode) IndeterminateWithSlot(params MathNode[] parts)
    {
        // The parts come first and an empty slot is appended, so (0, ·, ∞) yields Row[0, ·, ∞,
        // slot].
        var slot = R();
        return (R(parts.Concat(new MathNode[] { slot }).ToArray()), slot);
    }

    private static (MathNode, RowNode) ExpForm(string baseValue, string exponentValue)
    {
        // Both base and exponent hold fixed text, and the focus is the base row.
        var pow = new PowerNode();
        pow.Base.Add(T(baseValue));
        pow.Exponent.Add(T(exponentValue));
        return (pow, pow.Base);
    }

    private static (MathNode, RowNode) AsymptoteH()
    {
        var body = R();
        return (R(T("y"), T("="), body), body);
    }

    private static (MathNode, RowNode) AsymptoteV()
    {
        var body = R();
        return (R(T("x"), T("="), body), body);
    }

    private static SubscriptNode Lim(params MathNode[] indexParts)
    {
        // The index parts are appended in the order given, for example x, →, a.
        var lim = new SubscriptNode();
        lim.Base.Add(T("lim"));
        foreach (var n in indexParts) lim.Index.Add(n);
        return lim;
    }

    // "derivative of" hint: Row[Fraction(numerator = d, denominator = dx), body],
    // with the palette caret on the body slot.
    private static (MathNode, RowNode) DerivativeHint()
    {
        // The fixed d/dx fraction is followed by an empty body row that receives the caret.
        var fraction = new FractionNode();
        fraction.Numerator.Add(T("d"));
        fraction.Denominator.Add(T("dx"));
        var rest = R();
        return (R(fraction, rest), rest);
    }

    private static (MathNode, RowNode) DerivativeNotationHint()
    {
        // f′ is a PowerNode whose exponent is an apostrophe text node. It is followed by a fixed
        // (x), "=" and the body slot.
        var pow = new PowerNode();
        pow.Base.Add(T("f"));
        pow.Exponent.Add(T("'"));
        var body = R();
        return (R(pow, Fence('(', ')', T("x")), T("="), body), body);
    }

    // Σ_{i=1}^{n} x_i  ∫_a^b f(x) dx
    private static (MathNode, RowNode) BigOpHint(string op)
    {
        // The operator is placed as a subscript inside a power's base, which gives slots below and
        // above. The exponent stays empty, and the caret starts in the lower index.
        var sub = new SubscriptNode();
        sub.Base.Add(T(op));
        var pow = new PowerNode();
        pow.Base.Add(sub);
        return (pow, sub.Index);
    }

    // -- trig / log / exp / logic --
    private static (MathNode, RowNode) Trig(string name)
    {
        var arg = R();
        return (R(T(name), Fence('(', ')', arg)), arg);
    }

    private static (MathNode, RowNode) TrigIdentity()
    {
        // Each power's base holds two children, the function name and its fenced argument, with
        // the exponent "2". The caret starts on x, and y is the second slot.
        var x = R(); var y = R();
        var sin2 = new PowerNode();
        sin2.Base.Add(T("sin"));
        sin2.Base.Add(Fence('(', ')', x));
        sin2.Exponent.Add(T("2"));
        var cos2 = new PowerNode();
        cos2.Base.Add(T("cos"));
        cos2.Base.Add(Fence('(', ')', y));
        cos2.Exponent.Add(T("2"));
        return (R(sin2, T("+"), cos2, T("="), T("1")), x);
    }

    private static (MathNode, RowNode) LogB()
    {
        var x = R();
        // The base index is left empty and takes the caret. The argument slot x inside the
        // parentheses comes second.
        var lb = new SubscriptNode();
        lb.Base.Add(T("log"));
        var fence = Fence('(', ')', x);
        return (R(lb, fence), lb.Index);
    }

    private static (MathNode, RowNode) ExpE()
    {
        // Only the exponent is editable, and the caret starts there.
        var exp = new PowerNode();
        exp.Base.Add(T("e"));
        return (exp, exp.Exponent);
    }

    private static (MathNode, RowNode) LogicBinary(string op)
    {
        // Gives two slots around the connective, with the caret on the left operand.
        var left = R(); var right = R();
        return (R(left, T(op), right), left);
    }

    private static (MathNode, RowNode) LogicQuantifier(string quant)
    {
        // The quantifier symbol is followed by a single body slot.
        var body = R();
        return (R(T(quant), body), body);
    }

    // -- helpers --
    private static RowNode R() => new RowNode();
    /// <summary>
    /// The parameterless R() is chosen over the params overload when called with no arguments, so
    /// both spellings give an empty row.
    /// </summary>
    private static TextNode T(string s) => new TextNode(s);

    /// <summary>
    /// Wraps fixed base and exponent text in a new PowerNode.
    /// </summary>
    private static PowerNode Pow(string baseText, string exponentText)
    {
        var p = new PowerNode();
        p.Base.Add(T(baseText));
        p.Exponent.Add(T(exponentText));
        return p;
    }

    /// <summary>
    /// The content nodes are appended in order inside one fence.
    /// </summary>
    private static FenceNode Fence(char open, char close, params MathNode[] content)
    {
        var f = new FenceNode(open, close);
        foreach (var c in content) f.Content.Add(c);
        return f;
    }

    /// <summary>
    /// Children are appended in argument order, so R(a, T("="), b) reads a = b.
    /// </summary>
    private static RowNode R(params MathNode[] children)
    {
        var r = new RowNode();
        foreach (var c in children) r.Add(c);
        return r;
    }
}
