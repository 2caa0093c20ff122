using Avalonia.Interactivity;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Controls;

/// <summary>The viewport a pan or wheel zoom asks for; the host applies it through the scene.</summary>
public sealed class GeometryDrawViewportChangedEventArgs(RoutedEvent routedEvent, object? source, GraphViewport viewport)
    : RoutedEventArgs(routedEvent, source)
{
    public GraphViewport Viewport { get; } = viewport;
}
