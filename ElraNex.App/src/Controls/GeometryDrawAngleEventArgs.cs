using Avalonia.Interactivity;

namespace ElraNex.App.Controls;

/// <summary>A click on an angle's arc.</summary>
public sealed class GeometryDrawAngleEventArgs(RoutedEvent routedEvent, object? source, int angleIndex)
    : RoutedEventArgs(routedEvent, source)
{
    public int AngleIndex { get; } = angleIndex;
}
