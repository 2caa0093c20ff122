using Avalonia;

namespace ElraNex.App.Controls;

public sealed partial class GeometryDrawControl
{
    /// <summary>
    /// Tells the host where the pointer hovers in plot units, so a line or vector tool can show its
    /// next endpoint. Outside the plot one last event with InsidePlot false clears the preview;
    /// <paramref name="force"/> (the pointer left the control) always sends that event.
    /// </summary>
    private void RaiseEndpointHover(Point screen, bool force = false)
    {
        double mathX = 0, mathY = 0, hitTolerance = 0;
        var inside = !force && TryGetMathPoint(screen, out mathX, out mathY, out hitTolerance);
        if (!inside && !_endpointHovering && !force)
            return;

        _endpointHovering = inside;
        RaiseEvent(new GeometryPointClickedEventArgs(EndpointHoverEvent, this, mathX, mathY)
        {
            HitTolerancePlot = hitTolerance,
            InsidePlot = inside,
        });
    }
}
