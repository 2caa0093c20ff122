using Avalonia.Interactivity;

namespace ElraNex.App.Controls;

/// <summary>A point drag; on the start event the handler answers with the index of the point it took (-1 for none).</summary>
public sealed class GeometryDrawPointMoveEventArgs(
    RoutedEvent routedEvent,
    object? source,
    int pointIndex,
    double x,
    double y,
    double hitTolerancePlot)
    : RoutedEventArgs(routedEvent, source)
{
    public int PointIndex { get; set; } = pointIndex;
    public double X { get; } = x;
    public double Y { get; } = y;
    public double HitTolerancePlot { get; } = hitTolerancePlot;
}
