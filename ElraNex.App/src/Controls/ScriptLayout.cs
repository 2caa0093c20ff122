using Avalonia;
using Avalonia.Controls;

namespace ElraNex.App.Controls;

/// <summary>
/// A base with a superscript (power) or subscript on its right. A superscript's bottom sits
/// <c>gap</c> above the base's axis, with a top at least <c>baseRise</c> above the base's top; it
/// is placed as if it were at least <c>seatHeight</c> high, so exponents of any content start at
/// the same height. A subscript's top sits <c>gap</c> below the base's axis. The layout's axis is
/// the base's.
/// </summary>
internal sealed class ScriptLayout : Panel
{
    private readonly Control _base;
    private readonly Control _script;
    private readonly bool _superscript;
    private readonly double _gap;
    private readonly double _baseRise;
    private readonly double _seatHeight;
    private double _baseTop;
    private double _scriptTop;

    public ScriptLayout(Control @base, Control script, bool superscript, double gap, double baseRise, double seatHeight)
    {
        _base = @base;
        _script = script;
        _superscript = superscript;
        _gap = gap;
        _baseRise = baseRise;
        _seatHeight = seatHeight;
        Children.Add(_base);
        Children.Add(_script);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _base.Measure(infinite);
        _script.Measure(infinite);
        var baseHeight = _base.DesiredSize.Height;
        var scriptHeight = _script.DesiredSize.Height;
        var baseAxis = MathAxis.OfMeasured(_base);

        // Positions relative to the base's top; a negative script top reaches above it.
        var scriptTop = _superscript
            ? Math.Min(baseAxis - _gap - Math.Max(scriptHeight, _seatHeight), -_baseRise)
            : baseAxis + _gap;
        var top = Math.Min(0d, scriptTop);
        _baseTop = -top;
        _scriptTop = scriptTop - top;

        MathAxis.SetFromTop(this, _baseTop + baseAxis);
        var height = Math.Max(_baseTop + baseHeight, _scriptTop + scriptHeight);
        return new Size(_base.DesiredSize.Width + _script.DesiredSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _base.Arrange(new Rect(0d, _baseTop, _base.DesiredSize.Width, _base.DesiredSize.Height));
        _script.Arrange(new Rect(_base.DesiredSize.Width, _scriptTop, _script.DesiredSize.Width, _script.DesiredSize.Height));
        return finalSize;
    }
}
