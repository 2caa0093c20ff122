using Avalonia.Interactivity;

namespace ElraNex.App.Controls;

/// <summary>
/// A finished area selection, corner to corner in plot units. A click without a drag is an empty
/// gesture, which clears or picks at one spot.
/// </summary>
public sealed class GeometryAreaSelectEventArgs(
    RoutedEvent routedEvent,
    object? source,
    double x0,
    double y0,
    double x1,
    double y1,
    bool addToSelection,
    bool isClickSelect = false)
    : RoutedEventArgs(routedEvent, source)
{
    public double X0 { get; } = x0;
    public double Y0 { get; } = y0;
    public double X1 { get; } = x1;
    public double Y1 { get; } = y1;
    public bool AddToSelection { get; } = addToSelection;
    public bool IsEmptyGesture { get; } = isClickSelect;
}
