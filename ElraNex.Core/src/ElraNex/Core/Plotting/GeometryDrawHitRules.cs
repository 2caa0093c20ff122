namespace ElraNex.Core.Plotting;

/// <summary>
/// Which target a press on the drawing pad goes to when several are in reach, and when a press
/// turns into a drag. Distances are in the units the caller measures both in.
/// </summary>
public static class GeometryDrawHitRules
{
    /// <summary>Travel, in plot units, after which a press on geometry with a create tool becomes a drag.</summary>
    public const double CreateToolDragMinPlot = 0.25;

    /// <summary>Hold time after which a press on geometry with a create tool selects it instead of placing a point.</summary>
    public const double CreateToolHoldMs = 350;

    /// <summary>Travel, in plot units, below which a point pressed with the select tool does not move (jitter).</summary>
    public const double SelectToolPointJitterPlot = 0.02;

    /// <summary>Screen travel, in pixels, after which a press on empty canvas pans.</summary>
    public const double EmptyCanvasPanMinPx = 4;

    /// <summary>Share of the hit tolerance around a curve handle that always grabs the handle.</summary>
    public const double HandleCoreShare = 0.5;

    /// <summary>The first candidate wins only when it is strictly closer; a tie goes to the second.</summary>
    public static bool PreferFirstWhenCloser(double firstDistance, double secondDistance) =>
        firstDistance < secondDistance;

    /// <summary>An angle arc wins unless a point within reach lies strictly closer than the arc.</summary>
    public static bool PreferAngleOverPoint(double angleDistance, double pointDistance, double tolerance) =>
        !(pointDistance <= tolerance && pointDistance < angleDistance);

    /// <summary>An angle arc wins over an edge at the same distance or farther, so arcs on their arms stay pickable.</summary>
    public static bool PreferAngleOverEdge(double angleDistance, double edgeDistance) =>
        angleDistance <= edgeDistance;

    /// <summary>
    /// A press near a curve handle moves the whole curve when it lies on the curve, outside the
    /// handle's core, and nearer the curve than the handle.
    /// </summary>
    public static bool PreferCurveTranslateOverControl(double controlDistance, double curveDistance, double tolerance) =>
        curveDistance <= tolerance
        && controlDistance > tolerance * HandleCoreShare
        && curveDistance < controlDistance;

    /// <summary>For the style menu, a point within reach wins over an edge or curve no closer than it.</summary>
    public static bool PreferPointOverStrokeStyle(double pointDistance, double strokeDistance, double tolerance) =>
        pointDistance <= tolerance && pointDistance <= strokeDistance;

    /// <summary>
    /// A press on geometry with a create tool selects it (and may drag it) once it has travelled
    /// far enough or been held long enough; until then it may still place a point.
    /// </summary>
    public static bool ShouldCommitCreateToolGeometrySelect(double travelPlot, double elapsedMs) =>
        travelPlot >= CreateToolDragMinPlot || elapsedMs >= CreateToolHoldMs;

    /// <summary>
    /// With the select tool a pressed point follows any move past the jitter; with a create tool it
    /// waits for the same travel or hold as a geometry selection.
    /// </summary>
    public static bool ShouldCommitPointMove(bool selectTool, double travelPlot, double elapsedMs) =>
        selectTool
            ? travelPlot >= SelectToolPointJitterPlot
            : ShouldCommitCreateToolGeometrySelect(travelPlot, elapsedMs);

    /// <summary>True once a press on empty canvas has travelled far enough to pan rather than click.</summary>
    public static bool IsEmptyCanvasPan(double dxPx, double dyPx) =>
        double.IsFinite(dxPx) && double.IsFinite(dyPx)
        && dxPx * dxPx + dyPx * dyPx >= EmptyCanvasPanMinPx * EmptyCanvasPanMinPx;
}
