using ElraNex.Core.Plotting;
using Xunit;

namespace ElraNex.Tests.Plotting;

public class GeometryLabelPlacementTests
{
    [Fact]
    public void A_point_label_moves_off_a_neighbouring_point_that_sits_in_its_usual_place()
    {
        // Plot 400 × 400 px over -10..10: one unit is 20 px. B sits up and left of A, where A's
        // label would go in an empty scene.
        var a = new GeometryPoint(0, 0, "A");
        var b = new GeometryPoint(-0.9, 0.6, "");
        var scene = new GeometryScene(new GraphViewport(-10, 10, -10, 10), [a, b]);
        const double w = 12, h = 16;

        GeometryLabelPlacement.ResolvePointLabelTopLeft(a, w, h, 0, 0, 400, 400, -10, 10, -10, 10,
            out var freeLeft, out var freeTop, out _, out _, new GeometryScene(null, [a]), 0);
        GeometryLabelPlacement.ResolvePointLabelTopLeft(a, w, h, 0, 0, 400, 400, -10, 10, -10, 10,
            out var left, out var top, out _, out _, scene, 0);

        var obstacles = GeometryLabelPlacement.BuildSceneObstacles(scene, 0, 0, 400, 400, -10, 10, -10, 10, skipPointIndex: 0);
        Assert.True(GeometryVectorLabel.Clearance(freeLeft + w / 2, freeTop + h / 2, 0, w, h, obstacles) < 0);
        Assert.True(GeometryVectorLabel.Clearance(left + w / 2, top + h / 2, 0, w, h, obstacles) > 0);
    }

    [Fact]
    public void An_edge_label_takes_the_other_side_of_its_edge_when_the_upper_side_is_taken()
    {
        // A horizontal edge in pixels; the label normally sits above it (smaller y).
        Assert.True(GeometryVectorLabel.TryPlace(0, 100, 200, 100, 30, 14, [], out _, out var freeY, out var angle));
        Assert.True(freeY < 100);
        Assert.Equal(0, angle);

        GeometryVectorLabel.Obstacle[] above = [new(100, freeY, 20)];
        Assert.True(GeometryVectorLabel.TryPlace(0, 100, 200, 100, 30, 14, above, out var x, out var y, out _));
        Assert.True(GeometryVectorLabel.Clearance(x, y, 0, 30, 14, above) > 0);
    }
}
