using Avalonia.Interactivity;

namespace ElraNex.App.Controls;

/// <summary>A click on the drawing plane, or the hovering pointer that an endpoint preview follows.</summary>
public sealed class GeometryPointClickedEventArgs(RoutedEvent routedEvent, object? source, double x, double y)
    : RoutedEventArgs(routedEvent, source)
{
    public double X { get; } = x;
    public double Y { get; } = y;

    /// <summary>The pick radius in plot units at the current zoom.</summary>
    public double HitTolerancePlot { get; init; }

    /// <summary>False when the pointer is outside the plot area (the preview then goes away).</summary>
    public bool InsidePlot { get; init; } = true;
}
