/*
 * Models an angle as a vertex plus one point on each arm. It derives unit arm directions and a
 * signed sweep from arm 1 to arm 2. The sweep takes the shorter turn, or the longer one when
 * Reflex is set. BisectorPoint combines the arm 1 angle with half that sweep. The With, Flipped
 * and Translate methods return modified copies.
 */
namespace ElraNex.Core.Plotting;

public record struct GeometryAngle(
    double VertexX,
    double VertexY,
    double Arm1X,
    double Arm1Y,
    double Arm2X,
    double Arm2Y,
    bool Reflex = false,
    string Label = "",
    bool Locked = false,
    GeometryLabelOffset? LabelOffset = null,
    Guid? GroupId = null)
{
    public bool HasMeasureLabel => !string.IsNullOrWhiteSpace(Label);

    public (double X, double Y) Arm1Direction => Direction(Arm1X, Arm1Y);

    public (double X, double Y) Arm2Direction => Direction(Arm2X, Arm2Y);

    public double StartRadians
    {
        get
        {
            var (x, y) = Arm1Direction;
            return Math.Atan2(y, x);
        }
    }

    public double SignedSweepRadians()
    {
        var (ax, ay) = Arm1Direction;
        var start = Math.Atan2(ay, ax);

        var (bx, by) = Arm2Direction;
        var target = Math.Atan2(by, bx);
        // The difference is mapped into (0, 2π], and clockwise becomes its (-2π, 0] counterpart;
        // for example, start 0 and target -π/2 give 3π/2 and -π/2, and the non-reflex case picks
        // -π/2.
        var counterClockwise = NormalizePositive(target - start);
        var clockwise = counterClockwise - Math.PI * 2.0;

        if (Reflex)
        {
            // On a tie, when both are π, either branch returns counterClockwise.
            return Math.Abs(counterClockwise) >= Math.Abs(clockwise)
                ? counterClockwise
                : clockwise;
        }

        return Math.Abs(counterClockwise) <= Math.Abs(clockwise)
            ? counterClockwise
            : clockwise;
    }

    public (double X, double Y) BisectorPoint(double radius)
    {
        // Adding half the signed sweep to the arm 1 angle lands midway inside the chosen arc.
        var angle = StartRadians + SignedSweepRadians() * 0.5;
        return (
            VertexX + Math.Cos(angle) * radius,
            VertexY + Math.Sin(angle) * radius);
    }

    public GeometryAngle WithLocked(bool locked)
    {
        return this with
        {
            Locked = locked
        };
    }

    public GeometryAngle WithLabel(string? label)
    {
        // Clearing the label also drops its offset, and a null label is stored as "".
        if (string.IsNullOrEmpty(label))
        {
            return this with
            {
                Label = label ?? "",
                LabelOffset = null
            };
        }

        return this with
        {
            Label = label
        };
    }

    public GeometryAngle Flipped()
    {
        return this with
        {
            Reflex = !Reflex
        };
    }

    public GeometryAngle Translate(double dx, double dy)
    {
        // All three points move together, so directions and sweep stay unchanged.
        return this with
        {
            VertexX = VertexX + dx,
            VertexY = VertexY + dy,
            Arm1X = Arm1X + dx,
            Arm1Y = Arm1Y + dy,
            Arm2X = Arm2X + dx,
            Arm2Y = Arm2Y + dy
        };
    }

    private (double X, double Y) Direction(double x, double y)
    {
        var dx = x - VertexX;
        var dy = y - VertexY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // An arm point on the vertex falls back to the +X direction.
        return length < 1e-12
            ? (1, 0)
            : (dx / length, dy / length);
    }

    private static double NormalizePositive(double radians)
    {
        while (radians <= 0)
        {
            radians += Math.PI * 2.0;
        }

        while (radians > Math.PI * 2.0)
        {
            radians -= Math.PI * 2.0;
        }

        // Equal arm angles become 2π, so non-reflex sweep is 0 and reflex is a full turn.
        return radians < 1e-12 ? Math.PI * 2.0 : radians;
    }
}
