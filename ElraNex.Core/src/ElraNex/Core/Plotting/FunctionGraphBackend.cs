using ElraNex.Core.Parsing;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Plots an expression in x (see <see cref="FunctionExpression"/>) by sampling it evenly over the
/// viewport's x range. Where the function is undefined the sample is not valid, which breaks the
/// drawn line.
/// </summary>
public sealed class FunctionGraphBackend : IGraphBackend
{
    /// <summary>Samples across the x range, both ends included.</summary>
    public const int SampleCount = 401;

    public GraphPlotResult PlotFunction(string expression, GraphViewport viewport)
    {
        if (!double.IsFinite(viewport.XMin) || !double.IsFinite(viewport.XMax) || viewport.XMax <= viewport.XMin)
        {
            return GraphPlotResult.Fail(viewport, "The x range is empty.");
        }

        if (!FunctionExpression.TryParse(expression, out var function, out var error))
        {
            return GraphPlotResult.Fail(viewport, error);
        }

        var points = new GraphPoint[SampleCount];
        var step = (viewport.XMax - viewport.XMin) / (SampleCount - 1);
        for (var i = 0; i < SampleCount; i++)
        {
            var x = i == SampleCount - 1 ? viewport.XMax : viewport.XMin + i * step;
            points[i] = new GraphPoint(x, function.Evaluate(x));
        }

        return new GraphPlotResult(true, points, ResolveYBounds(viewport, points));
    }

    /// <summary>
    /// An open y bound takes the lowest or highest valid sample, with 5 % of the span added beyond
    /// it; a flat or empty result gets one unit either side.
    /// </summary>
    private static GraphViewport ResolveYBounds(GraphViewport viewport, IReadOnlyList<GraphPoint> points)
    {
        if (viewport.YMin is not null && viewport.YMax is not null)
        {
            return viewport;
        }

        var valid = points.Where(p => p.IsValid).Select(p => p.Y).ToArray();
        var lo = valid.Length > 0 ? valid.Min() : -1;
        var hi = valid.Length > 0 ? valid.Max() : 1;
        if (hi - lo < 1e-9)
        {
            lo -= 1;
            hi += 1;
        }

        var pad = (hi - lo) * 0.05;
        var yMin = viewport.YMin ?? lo - pad;
        var yMax = viewport.YMax ?? hi + pad;
        // A fixed bound beyond all the data keeps its place; the open one sits one unit past it.
        if (yMax <= yMin)
        {
            if (viewport.YMin is null)
            {
                yMin = yMax - 1;
            }
            else
            {
                yMax = yMin + 1;
            }
        }

        return viewport with { YMin = yMin, YMax = yMax };
    }
}
