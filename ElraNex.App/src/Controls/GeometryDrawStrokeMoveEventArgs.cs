using Avalonia.Interactivity;

namespace ElraNex.App.Controls;

/// <summary>A stroke drag; on the start event the handler answers with the index of the stroke it took (-1 for none).</summary>
public sealed class GeometryDrawStrokeMoveEventArgs(
    RoutedEvent routedEvent,
    object? source,
    int strokeIndex,
    double x,
    double y,
    double hitTolerancePlot)
    : RoutedEventArgs(routedEvent, source)
{
    public int StrokeIndex { get; set; } = strokeIndex;
    public double X { get; } = x;
    public double Y { get; } = y;
    public double HitTolerancePlot { get; } = hitTolerancePlot;
}
