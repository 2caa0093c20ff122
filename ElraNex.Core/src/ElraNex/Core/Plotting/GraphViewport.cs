namespace ElraNex.Core.Plotting;

/// <summary>The visible x range of a graph; a null y bound is chosen from the data.</summary>
public readonly record struct GraphViewport(double XMin, double XMax, double? YMin, double? YMax)
{
    /// <summary>The default view: −10…10 on both axes.</summary>
    public GraphViewport() : this(-10, 10, -10, 10)
    {
    }
}
