namespace ElraNex.Core.Plotting;

/// <summary>
/// The samples of a plotted function over its viewport, whose y bounds are filled in from the data
/// where the request left them open. A failed plot has no points and says why in Error.
/// </summary>
public sealed record GraphPlotResult(bool Success, IReadOnlyList<GraphPoint> Points, GraphViewport Viewport, string? Error = null)
{
    public static GraphPlotResult Fail(GraphViewport viewport, string error) => new(false, [], viewport, error);
}
