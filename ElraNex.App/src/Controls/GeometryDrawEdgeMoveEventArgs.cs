using Avalonia.Interactivity;

namespace ElraNex.App.Controls;

/// <summary>
/// A segment or vector drag; on the start event the handler answers with the segment or the
/// vector it took (-1 for none).
/// </summary>
public sealed class GeometryDrawEdgeMoveEventArgs(
    RoutedEvent routedEvent,
    object? source,
    double x,
    double y,
    double hitTolerancePlot)
    : RoutedEventArgs(routedEvent, source)
{
    public int SegmentIndex { get; set; } = -1;
    public int VectorIndex { get; set; } = -1;
    public double X { get; } = x;
    public double Y { get; } = y;
    public double HitTolerancePlot { get; } = hitTolerancePlot;
}
