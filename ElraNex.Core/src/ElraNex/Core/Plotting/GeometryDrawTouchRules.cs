namespace ElraNex.Core.Plotting;

/// <summary>
/// Geometry draw-mode pointer semantics that mirror mouse behaviour on limited hosts:
/// single tap = click, <c>ctrl</c>/<c>shift</c> tap = multi-select, press-and-hold = context
/// menu, and ctrl/shift-extended area-select. On hosts that already produce mouse events
/// for touch these rules collapse to their desktop equivalents.
/// </summary>
public static class GeometryDrawTouchRules
{
    public const double DesktopPointHitRadiusPx = 20;

    public const double TouchPointHitRadiusPx = 28;

    /// <summary>Drag of this magnitude opts into rubber-band area-select (tap ⇒ click).</summary>
    public const double AreaSelectMinDragPx = 4;

    /// <summary>Finger slop during a press-and-hold before the menu gesture is cancelled.</summary>
    public const double TouchContextMenuSlopPx = 18;

    public static double PointHitRadiusPx(bool touchOrientedHost)
        => touchOrientedHost ? TouchPointHitRadiusPx : DesktopPointHitRadiusPx;

    public static bool UsesHoldForContextMenu(
        bool isLimitedHost,
        bool isTouchOrPen,
        bool treatMouseAsTouch = false)
        => isLimitedHost && (isTouchOrPen || treatMouseAsTouch);

    public static bool ShouldAddAreaSelectToSelection(bool shiftHeld, bool touchExtendWithExistingSelection)
        => shiftHeld || touchExtendWithExistingSelection;

    /// <summary>
    /// Unlike adding, only shift keeps the selection; the touch-extend flag does not apply here.
    /// </summary>
    public static bool ShouldKeepSelectionOnEmptyAreaSelect(bool shiftHeld) => shiftHeld;

    public static bool IsAreaSelectDrag(double dx, double dy)
    {
        // Non-finite deltas count as a tap, never as an area-select drag.
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) return false;
        // Squared comparison skips the square root: threshold 16, so dx = 3, dy = 3 gives 18 and
        // is a drag.
        return dx * dx + dy * dy >= AreaSelectMinDragPx * AreaSelectMinDragPx;
    }
}
