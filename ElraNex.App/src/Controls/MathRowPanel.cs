using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ElraNex.Core.Rendering;

namespace ElraNex.App.Controls;

/// <summary>
/// A wrapping baseline-aligned row for the math paste preview: children sit on a common axis resolved through
/// `MathAxis`; this panel only MEASURES and ARRANGES the line. When the available width is finite it wraps
/// children onto further lines (alignment preserved per line); otherwise everything stays on a single row.
///
/// Each line's height is the largest axis plus the largest descender (`DesiredSize.Height` minus the child's axis),
/// so descenders below the axis can't overlap the next line. The axis of the first line is published on the panel
/// itself via `MathAxis.SetFromTop`.
/// </summary>
internal sealed class MathRowPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        var wrapWidth = availableSize.Width;
        // Wrapping is on only for a finite, positive width. Infinity, NaN or zero keep every child
        // on one row.
        var wrap = !double.IsInfinity(wrapWidth) && !double.IsNaN(wrapWidth) && wrapWidth > 0;
        // Children are measured unconstrained, so each reports its natural width. A child wider
        // than the panel is not shrunk.
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        double lineWidth = 0;
        double lineAxis = 0;
        double lineDepth = 0;
        double totalWidth = 0;
        double totalHeight = 0;
        var lineIndex = 0;

        void CloseLine()
        {
            // Only the first line's axis is published on the panel.
            if (lineIndex == 0)
                MathAxis.SetFromTop(this, lineAxis);
            lineIndex++;
            totalWidth = Math.Max(totalWidth, lineWidth);
            totalHeight += lineAxis + lineDepth;
            lineWidth = 0;
            lineAxis = 0;
            lineDepth = 0;
        }

        foreach (var c in Children)
        {
            c.Measure(infinite);
            var w = c.DesiredSize.Width;
            var (axis, depth) = AxisExtents(c);
            // The test runs before the current child is added and asks whether adding it would
            // overflow the line. The child that crosses the width therefore starts the next line. For
            // example, at width 100 with children 60, 60 and 30, the first line is 60 wide and the
            // second holds 60 and 30.
            if (wrap && lineWidth + w > wrapWidth && lineWidth > 0)
                CloseLine();
            lineWidth += w;
            lineAxis = Math.Max(lineAxis, axis);
            lineDepth = Math.Max(lineDepth, depth);
        }

        // This also runs with no children, publishing an axis of 0 and a height of 0.
        CloseLine();
        // Reported width is capped at wrapWidth even when a line is wider.
        return wrap ? new Size(Math.Min(Math.Max(totalWidth, 0), wrapWidth), totalHeight) : new Size(totalWidth, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var index = 0;
        void Arrange(int start, int end, double lineY, double axis)
        {
            double x = 0;
            for (var i = start; i < end; i++)
            {
                var c = Children[i];
                var w = c.DesiredSize.Width;
                var h = c.DesiredSize.Height;
                var cAxis = VisualAxis(c);
                // Placing the top at lineY + lineAxis − child axis puts every child's axis on the
                // line's common axis.
                c.Arrange(new Rect(x, lineY + axis - cAxis, w, h));
                x += w;
            }
        }

        var wrapWidth = finalSize.Width;
        var wrap = !double.IsInfinity(wrapWidth) && !double.IsNaN(wrapWidth) && wrapWidth > 0;
        double lineWidth = 0;
        double y = 0;
        double lineAxis = 0;
        double lineDepth = 0;
        var lineStart = 0;
        while (index < Children.Count)
        {
            var c = Children[index];
            var w = c.DesiredSize.Width;
            var (axis, depth) = AxisExtents(c);
            // This must match the break rule in MeasureOverride, or the arranged lines stop
            // matching the measured height.
            if (wrap && lineWidth + w > wrapWidth && lineWidth > 0)
            {
                Arrange(lineStart, index, y, lineAxis);
                y += lineAxis + lineDepth;
                lineWidth = 0; lineAxis = 0; lineDepth = 0; lineStart = index;
            }
            lineWidth += w;
            lineAxis = Math.Max(lineAxis, axis);
            lineDepth = Math.Max(lineDepth, depth);
            index++;
        }
        Arrange(lineStart, index, y, lineAxis);

        return finalSize;
    }

    /// <summary>
    /// The child's axis from the top of its slot, and the part of its measured height that lies below that axis.
    /// </summary>
    private static (double Axis, double Descender) AxisExtents(Control child)
    {
        var h = child.DesiredSize.Height;
        var axis = VisualAxis(child);
        return (axis, Math.Max(0, h - axis));
    }

    /// <summary>
    /// The axis from the TOP of the child's slot, via `MathAxis.Resolve`. The child's own `Margin` is excluded from the
    /// height passed to the resolver and its top part is added back explicitly, so the axis accounts for the margin.
    /// </summary>
    private static double VisualAxis(Control child)
    {
        var margin = child.Margin;
        // Clamped at 0 so large margins can't hand the resolver a negative height.
        var slotHeight = Math.Max(0, child.DesiredSize.Height - margin.Top - margin.Bottom);
        return margin.Top + MathAxis.Resolve(child, slotHeight);
    }
}
