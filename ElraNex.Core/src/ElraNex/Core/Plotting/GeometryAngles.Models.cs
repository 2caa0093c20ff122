/*
 * Scene object kinds an incident line can come from.
 */
namespace ElraNex.Core.Plotting;

public static partial class GeometryAngles
{
    public enum IncidentKind
    {
        Segment,
        Vector,
    }
}
