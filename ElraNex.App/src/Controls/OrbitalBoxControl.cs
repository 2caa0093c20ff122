using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.Core.Model;
using ElraNex.Core.Rendering;

namespace ElraNex.App.Controls;

/// <summary>
/// One orbital box ("[↑]" and friends), measured from the font size through the shared
/// <see cref="OrbitalBoxGeometry" /> and with the geometry's gap as horizontal margin, so consecutive boxes sit
/// apart as intended.
/// </summary>
internal sealed class OrbitalBoxControl : Control
{
    private readonly OrbitalKind _kind;
    private readonly IBrush _ink;
    private readonly OrbitalBoxGeometry.Metrics _metrics;

    public OrbitalBoxControl(OrbitalKind kind, double fontSize, IBrush ink)
    {
        _kind = kind;
        _ink = ink;
        // The geometry works in float, so the font size is narrowed here.
        _metrics = OrbitalBoxGeometry.Measure(kind, (float)fontSize);
        // Reserve the inter-box gap as the box's margin: the row then advances by the same amount,
        // so consecutive boxes show space between them instead of overlapping outlines.
        Margin = new Thickness(_metrics.Gap, 0);
        VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary> The box itself: the gap is outside, in the margin. </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(_metrics.Width - 2 * _metrics.Gap, _metrics.Height);

    public override void Render(DrawingContext context)
    {
        var border = _metrics.Border;
        // The outline is stroked on its centre line, so it is inset by half the border.
        context.DrawRectangle(null, new Pen(_ink, border), new Rect(Bounds.Size).Deflate(border * 0.5));
        var arrows = new StreamGeometry();
        using (var geometry = arrows.Open())
        {
            OrbitalBoxGeometry.AppendArrows(_kind, border, border, (float)Bounds.Width - border, (float)Bounds.Height - border, new StreamSink(geometry));
        }

        context.DrawGeometry(null, new Pen(_ink, _metrics.Arrow) { LineCap = PenLineCap.Round }, arrows);
    }

    /// <summary> Adapts the Avalonia geometry context to the framework-free sink the Core driver emits into. </summary>
    private sealed class StreamSink(StreamGeometryContext context) : StretchyDelimiterGeometry.IPathSink
    {
        /// <summary>
        /// Figures are open and unfilled, so the box is drawn as outline only.
        /// </summary>
        public void MoveTo(float x, float y) => context.BeginFigure(new Point(x, y), isFilled: false);
        /// <summary>
        /// The true argument strokes each segment so it shows.
        /// </summary>
        public void LineTo(float x, float y) => context.LineTo(new Point(x, y), true);
        public void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y)
            => context.CubicBezierTo(new Point(c1x, c1y), new Point(c2x, c2y), new Point(x, y), true);
    }
}
