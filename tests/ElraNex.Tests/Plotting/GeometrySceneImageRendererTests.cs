using ElraNex.Core.Plotting;
using SkiaSharp;
using Xunit;

namespace ElraNex.Tests.Plotting;

public class GeometrySceneImageRendererTests
{
    [Fact]
    public void A_scene_renders_to_a_png_of_the_asked_size_in_which_its_segment_is_drawn()
    {
        var scene = new GeometryScene(new GraphViewport(-5, 5, -5, 5),
            Segments: [new GeometrySegment(-4, 0, 4, 0, Thick: true, Color: GeometrySegmentColor.Red)]);

        var png = GeometrySceneImageRenderer.RenderPng(scene, 300, 200, showCartesianPlane: false, showAxisNumbers: false);

        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal((300, 200), (bitmap.Width, bitmap.Height));
        Assert.Contains(SKColor.Parse("#C0392B"), bitmap.Pixels);
    }
}
