using Avalonia.Interactivity;

namespace ElraNex.App.Controls;

/// <summary>A curve drag; on the start event the handler answers with the index of the curve it took (-1 for none).</summary>
public sealed class GeometryDrawCurveMoveEventArgs(
    RoutedEvent routedEvent,
    object? source,
    int curveIndex,
    double x,
    double y,
    double hitTolerancePlot)
    : RoutedEventArgs(routedEvent, source)
{
    public int CurveIndex { get; set; } = curveIndex;
    public double X { get; } = x;
    public double Y { get; } = y;
    public double HitTolerancePlot { get; } = hitTolerancePlot;
}
