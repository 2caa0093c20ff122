using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ElraNex.App.Controls;

/// <summary>
/// Lays out one piece of <c>\frac{a}{b}</c>: the numerator above a horizontal fraction bar,
/// the denominator below it, all centred on a single horizontal axis, with a short lead-in
/// margin on each side so the fraction sits in line with the surrounding symbols.
/// </summary>
internal sealed class FractionLayout : Panel
{
    // Stamped on the bar so it can be recognised later.
    public const string BarMarker = "fraction-bar";

    private readonly Control _numerator;
    // Rendered as a Border so the bar's brush can be set directly.
    private readonly Border _bar;
    private readonly Control _denominator;

    // The whole layout (gap, bar, overhang, side margins) scales with the surrounding font.
    private readonly double _gap;
    private readonly double _barThickness;
    private readonly double _overhang;

    /// <param name="numerator">The laid-out numerator expression.</param>
    /// <param name="denominator">The laid-out denominator expression.</param>
    /// <param name="fontSize">Font size of the surround — drives gap/bar/overhang/margin sizing.</param>
    /// <param name="ink">The fraction-bar brush; defaults to black.</param>
    public FractionLayout(Control numerator, Control denominator, double fontSize, IBrush? ink = null)
    {
        _numerator = numerator;
        _denominator = denominator;
        // Each size has a floor so small fonts still get a visible gap, bar and overhang; e.g.
        // font size 10 gives a gap of 6 rather than 3.2.
        _gap = Math.Max(6d, fontSize * 0.32);
        _barThickness = Math.Max(1.5, fontSize * 0.07);
        _overhang = Math.Max(4d, fontSize * 0.14);
        _bar = new() { Background = ink ?? Brushes.Black, Tag = BarMarker, IsHitTestVisible = false };

        Children.Add(_numerator);
        Children.Add(_bar);
        Children.Add(_denominator);
        // Clipping is turned off so children arranged beyond the panel's bounds stay visible.
        ClipToBounds = false;

        MinBarWidth = fontSize + 8d;
        var sideMargin = Math.Max(3d, fontSize * 0.18);
        // Margins go on the left and right only, so the vertical extent and the axis offset are
        // unaffected.
        Margin = new Thickness(sideMargin, 0d, sideMargin, 0d);
    }

    /// <summary>
    /// Lower bound on the bar's width, so an empty numerator and denominator still
    /// get a visible bar.
    /// </summary>
    private double MinBarWidth { get; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Numerator and denominator are measured unconstrained.
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _numerator.Measure(infinite);
        _denominator.Measure(infinite);

        var widest = Math.Max(_numerator.DesiredSize.Width, _denominator.DesiredSize.Width);
        // The bar spans the wider child plus an overhang on both sides, but never less than
        // MinBarWidth; e.g. at font size 20 a 30-wide numerator gives 30 + 2 × 4 = 38 against a
        // minimum of 28.
        var barWidth = Math.Max(MinBarWidth, widest + (_overhang * 2));
        var totalHeight = _numerator.DesiredSize.Height + _gap + _barThickness + _gap + _denominator.DesiredSize.Height;
        // The axis is also set during arrange; setting it here lets a parent read it as soon as
        // this measure pass finishes.
        MathAxis.SetFromTop(this, BarOffset(_numerator.DesiredSize.Height));
        return new Size(barWidth, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var numeratorHeight = _numerator.DesiredSize.Height;
        var denominatorHeight = _denominator.DesiredSize.Height;
        var y = 0d;
        ArrangeCentered(_numerator, y, numeratorHeight, finalSize.Width);
        y += numeratorHeight + _gap;
        // The bar fills the full arranged width, so it follows any extra width the parent grants
        // beyond the measured size.
        _bar.Arrange(new Rect(0d, y, finalSize.Width, _barThickness));
        y += _barThickness + _gap;
        ArrangeCentered(_denominator, y, denominatorHeight, finalSize.Width);
        MathAxis.SetFromTop(this, BarOffset(numeratorHeight));
        return finalSize;
    }

    /// The axis runs through the centre of the fraction bar, measured from the top.
    private double BarOffset(double numeratorHeight) => numeratorHeight + _gap + (_barThickness / 2d);

    private static void ArrangeCentered(Control child, double y, double height, double width)
    {
        var childWidth = child.DesiredSize.Width;
        // Clamped at zero so a child wider than the final width starts at the left edge instead of
        // a negative offset.
        var x = Math.Max(0d, (width - childWidth) / 2d);
        child.Arrange(new Rect(x, y, childWidth, height));
    }
}
