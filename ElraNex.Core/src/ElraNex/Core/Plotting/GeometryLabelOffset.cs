/*
 * Holds a 2D label offset and scales it down along its own direction to a maximum length,
 * returning short, near-zero or non-positive-limit cases unchanged.
 */
using System;

namespace ElraNex.Core.Plotting;

public readonly record struct GeometryLabelOffset(double X, double Y)
{
    public const double DefaultMaxDistance = 4.0;
    public const double LeaderThresholdPx = 48.0;

    public double Length => Math.Sqrt(X * X + Y * Y);

    public GeometryLabelOffset Clamped(double maxDistance = DefaultMaxDistance)
    {
        if (maxDistance <= 0)
        {
            return this;
        }

        double length = Length;
        if (length <= maxDistance || length < 1e-12)
        {
            return this;
        }

        // For example, offset (6, 8) has length 10, so max 4 gives scale 0.4 and (2.4, 3.2).
        double scale = maxDistance / length;
        return new GeometryLabelOffset(X * scale, Y * scale);
    }
}
