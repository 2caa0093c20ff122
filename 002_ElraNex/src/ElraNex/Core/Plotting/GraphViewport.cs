namespace ElraNex.Core.Plotting;

/// <summary>The visible x range of a graph; a null y bound is chosen from the data.</summary>
public readonly record struct GraphViewport(double XMin, double XMax, double? YMin, double? YMax);
