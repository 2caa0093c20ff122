using Avalonia.Interactivity;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Controls;

/// <summary>
/// A label drag (or a request to put a label back in its automatic place). On the start event the
/// handler may refuse the drag by clearing <see cref="Kind"/> or setting <see cref="Index"/> below 0.
/// </summary>
public sealed class GeometryDrawLabelMoveEventArgs(
    RoutedEvent routedEvent,
    object? source,
    GeometryLabelTargetKind kind,
    int index,
    double x,
    double y)
    : RoutedEventArgs(routedEvent, source)
{
    public GeometryLabelTargetKind Kind { get; set; } = kind;
    public int Index { get; set; } = index;
    public double X { get; } = x;
    public double Y { get; } = y;

    /// <summary>Where the label is drawn when the drag starts, in plot units.</summary>
    public double LabelOriginX { get; init; }

    public double LabelOriginY { get; init; }
}
