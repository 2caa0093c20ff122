/*
 * Stacks content, a drawn curly brace and a label from top to bottom, centring content and label
 * across the wider of the two. The brace stretches only under the content. The brace and its gaps
 * scale with the font size, and the layout publishes the content's math axis as its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ElraNex.App.Controls;

/// <summary>
/// <c>\underbrace{content}_{label}</c>: the content, a horizontal curly brace under it and the
/// label centred below the brace. The layout's axis is the content's.
/// </summary>
internal sealed class UnderbraceLayout : Panel
{
    private readonly Control _content;
    private readonly Control _label;
    private readonly Brace _brace;
    private readonly double _braceHeight;
    private readonly double _gap;
    private readonly double _stroke;

    public UnderbraceLayout(Control content, Control label, double fontSize, IBrush ink)
    {
        _content = content;
        _label = label;
        // Font-scaled sizes with floors: at fontSize 20 the brace is 9 high, the gap 2.4 and the
        // stroke 1.4; at fontSize 10 the floors give 6, 2 and 1.
        _braceHeight = Math.Max(6d, fontSize * 0.45);
        _gap = Math.Max(2d, fontSize * 0.12);
        _stroke = Math.Max(1d, fontSize * 0.07);
        _brace = new Brace(ink, _stroke);
        Children.Add(_content);
        Children.Add(_brace);
        Children.Add(_label);
        ClipToBounds = false;
    }

    /// <summary>
    /// Reads the content's desired height, so it only means something after the content has been
    /// measured.
    /// </summary>
    private double BraceTop => _content.DesiredSize.Height + _gap;

    protected override Size MeasureOverride(Size availableSize)
    {
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _content.Measure(infinite);
        _label.Measure(infinite);
        _brace.Measure(infinite);
        // The content is placed at the top, so its axis measured from the top is the layout's axis
        // too.
        MathAxis.SetFromTop(this, MathAxis.OfMeasured(_content));
        var width = Math.Max(_content.DesiredSize.Width, _label.DesiredSize.Width);
        return new Size(width, BraceTop + _braceHeight + _gap + _label.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Center(_content, 0d, finalSize.Width);
        // Must follow the content's arrange, since it reads the content's arranged X; the brace
        // spans only the content, not a wider label.
        _brace.Arrange(new Rect(_content.Bounds.X, BraceTop, _content.DesiredSize.Width, _braceHeight));
        Center(_label, BraceTop + _braceHeight + _gap, finalSize.Width);
        return finalSize;
    }

    private static void Center(Control child, double y, double width)
    {
        // Clamped at 0, so a child wider than the panel starts at the left edge instead of at a
        // negative offset.
        var x = Math.Max(0d, (width - child.DesiredSize.Width) / 2d);
        child.Arrange(new Rect(x, y, child.DesiredSize.Width, child.DesiredSize.Height));
    }

    /// <summary>
    /// The brace across its whole width: each end curls down from the top, runs flat and curls
    /// into the downward tip at the middle.
    /// </summary>
    private sealed class Brace(IBrush ink, double stroke) : Control
    {
        public override void Render(DrawingContext context)
        {
            var width = Bounds.Width;
            var height = Bounds.Height;
            if (width <= stroke || height <= 0)
                return;

            var left = stroke / 2d;
            var right = width - stroke / 2d;
            var mid = height / 2d;
            var center = width / 2d;
            // Each end's curl is at most the height and a quarter of the stroked span. Example:
            // width 41 with stroke 1 gives a span of 40, so the curl is 10 unless the height is
            // below 10.
            var curl = Math.Min(height, (right - left) / 4d);
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(left, 0d), false);
                g.QuadraticBezierTo(new Point(left, mid), new Point(left + curl, mid));
                g.LineTo(new Point(center - curl, mid));
                g.QuadraticBezierTo(new Point(center, mid), new Point(center, height));
                g.QuadraticBezierTo(new Point(center, mid), new Point(center + curl, mid));
                g.LineTo(new Point(right - curl, mid));
                g.QuadraticBezierTo(new Point(right, mid), new Point(right, 0d));
                g.EndFigure(false);
            }

            context.DrawGeometry(null, new Pen(ink, stroke, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), geometry);
        }
    }
}
