namespace ElraNex.Core.Plotting;

/// <summary>Plots the function of a graph line over its viewport.</summary>
public interface IGraphBackend
{
    GraphPlotResult PlotFunction(string expression, GraphViewport viewport);
}
