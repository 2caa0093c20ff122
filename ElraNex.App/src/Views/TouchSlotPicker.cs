/*
 * Chooses which slot a touch at a point should target, given candidate slots with their rectangles
 * and whether each one is empty. The smallest rectangle containing the point wins at once if it is
 * empty or shorter than smallHeight. Otherwise, empty or short slots within a per-kind tolerance
 * compete by edge distance; when a containing slot exists, only those whose centres fall inside it
 * count. The closest one wins, flagged ambiguous when the runner-up is nearly as close, a short
 * slot is involved and zooming is allowed. Failing that, the containing slot itself is returned,
 * or None.
 */
using Avalonia;
using System;
using System.Collections.Generic;

namespace ElraNex.App.Views;

/// <summary>Scelta slot del moduletto vicino al tocco (slot vuoti bassi all'interno della colonna).</summary>
internal static class TouchSlotPicker
{
    /// <summary>
    /// Rect must be in the same coordinate space as the touch point; Slot identity is compared by
    /// reference.
    /// </summary>
    public readonly record struct Candidate<T>(T Slot, Rect Rect, bool IsEmpty);

    /// <summary>
    /// SlotHeight is the chosen rectangle's height; MinHeight is the smallest height among the
    /// accepted nearby candidates, or the slot's own height when it was picked directly.
    /// </summary>
    public readonly record struct Result<T>(
        T? Slot,
        bool ContainsPoint,
        bool Ambiguous,
        double SlotHeight,
        double MinHeight)
        where T : class
    {
        /// <summary>
        /// A null slot with zeroed fields, returned when no slot contains or lies near the point.
        /// </summary>
        public static Result<T> None => new(default, false, false, 0, 0);
    }

    public static Result<T> Pick<T>(
        IReadOnlyList<Candidate<T>> candidates,
        Point point,
        double emptyTolerance,
        double filledTolerance,
        double smallHeight,
        double ambiguityMargin,
        bool canZoom)
        where T : class
    {
        // Among nested slots, the smallest-area one containing the point is kept; on equal area
        // the first in list order stays.
        Candidate<T>? containing = null;
        foreach (var candidate in candidates)
        {
            if (!Contains(candidate.Rect, point))
                continue;
            if (containing is null || Area(candidate.Rect) < Area(containing.Value.Rect))
                containing = candidate;
        }

        // A containing slot that is empty or short is taken as it is, with no ambiguity check.
        if (containing is { } hit
            && (hit.IsEmpty || hit.Rect.Height < smallHeight))
        {
            return new Result<T>(
                hit.Slot,
                ContainsPoint: true,
                Ambiguous: false,
                SlotHeight: hit.Rect.Height,
                MinHeight: hit.Rect.Height);
        }

        Candidate<T>? nearest = null;
        var nearestDist = double.MaxValue;
        var runnerUpDist = double.MaxValue;
        var minHeight = double.MaxValue;

        foreach (var candidate in candidates)
        {
            if (containing is { } c && ReferenceEquals(candidate.Slot, c.Slot))
                continue;
            // Only empty or short slots count as nearby targets; large filled slots are never
            // chosen by distance.
            if (!candidate.IsEmpty && candidate.Rect.Height >= smallHeight)
                continue;
            // Con uno slot contenitore, sono alternative solo gli slot il cui centro vi ricade.
            if (containing is { } inner && !inner.Rect.Contains(candidate.Rect.Center))
                continue;

            var distance = Distance(candidate.Rect, point);
            // Empty and filled slots get separate reach. For example, an emptyTolerance of 12 lets
            // an empty slot 10 units away qualify, while a filledTolerance of 6 rejects a filled
            // slot at the same distance.
            var tolerance = candidate.IsEmpty ? emptyTolerance : filledTolerance;
            if (distance > tolerance)
                continue;

            // MinHeight takes in every accepted candidate, not only the winner.
            minHeight = Math.Min(minHeight, candidate.Rect.Height);
            // The two smallest distances are tracked in one pass; on a tie, the earlier candidate
            // stays nearest and the later one becomes runner-up.
            if (distance < nearestDist)
            {
                runnerUpDist = nearestDist;
                nearestDist = distance;
                nearest = candidate;
            }
            else if (distance < runnerUpDist)
            {
                runnerUpDist = distance;
            }
        }

        if (nearest is { } slot)
        {
            // Example: nearest 3 and runner-up 5 with a margin of 4 give a gap of 2, so with a
            // short slot involved and zoom allowed the result is ambiguous. With a single
            // qualifying slot, the runner-up stays at MaxValue and the gap never triggers.
            var ambiguous = (runnerUpDist - nearestDist) < ambiguityMargin
                            && minHeight < smallHeight
                            && canZoom;
            return new Result<T>(
                slot.Slot,
                ContainsPoint: false,
                Ambiguous: ambiguous,
                SlotHeight: slot.Rect.Height,
                MinHeight: minHeight);
        }

        // With no nearby small target, the large filled slot containing the point is the fallback.
        if (containing is { } big)
        {
            return new Result<T>(
                big.Slot,
                ContainsPoint: true,
                Ambiguous: false,
                SlotHeight: big.Rect.Height,
                MinHeight: big.Rect.Height);
        }

        return Result<T>.None;
    }

    /// <summary>
    /// Euclidean distance from the point to the rectangle's nearest edge or corner, which is zero
    /// inside or on the border; for example, rect (0,0,10,10) and point (13,14) give dx 3, dy 4 and
    /// distance 5.
    /// </summary>
    public static double Distance(Rect rect, Point point)
    {
        var dx = Math.Max(0, Math.Max(rect.X - point.X, point.X - rect.Right));
        var dy = Math.Max(0, Math.Max(rect.Y - point.Y, point.Y - rect.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Edges count as inside, so a point on a shared border is contained by both slots and the
    /// smaller area decides.
    /// </summary>
    private static bool Contains(Rect rect, Point point) =>
        point.X >= rect.X && point.X <= rect.Right
        && point.Y >= rect.Y && point.Y <= rect.Bottom;

    private static double Area(Rect rect) => rect.Width * rect.Height;
}
