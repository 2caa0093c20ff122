using ElraNex.Core.Plotting;
using Xunit;

namespace ElraNex.Tests.Plotting;

public class GeometryAreaSelectTests
{
    [Fact]
    public void The_area_selection_picks_only_what_lies_wholly_inside()
    {
        var scene = new GeometryScene(
            null,
            [new GeometryPoint(1, 1), new GeometryPoint(5, 5)],
            [new GeometrySegment(0.5, 0.5, 2, 2), new GeometrySegment(1, 1, 6, 1)],
            [new GeometryStroke([(1, 2), (2, 2.5)]), new GeometryStroke([(1, 2), (4, 2)])],
            Vectors: [new GeometryVector(2, 2, 0.5, 1.5)],
            Angles: [new GeometryAngle(2, 2, 9, 2, 2, 9)]);

        var picked = GeometryAreaSelect.CollectFullyContained(scene, GeometryAreaSelect.MathRect.FromCorners(3, 0, 0, 3));

        Assert.Equal([0], picked.Points);
        Assert.Equal([0], picked.Segments);
        Assert.Equal([0], picked.Strokes);
        Assert.Equal([0], picked.Vectors);
        Assert.Equal([0], picked.Angles);
    }
}
