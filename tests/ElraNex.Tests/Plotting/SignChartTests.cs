using ElraNex.Core.Plotting;
using Xunit;

namespace ElraNex.Tests.Plotting;

public class SignChartTests
{
    private static SignChartScene Study()
    {
        var s = SignChartOps.AddFactor(SignChartScene.CreateDefault());
        s = SignChartOps.AddZero(s, 0.6, SignZeroStyle.Filled, "3");
        s = SignChartOps.AddZero(s, 0.3, SignZeroStyle.Hollow, "-1");
        s = SignChartOps.CycleFactorCell(s, 0, 0);
        s = SignChartOps.CycleFactorCell(s, 0, 0);
        s = SignChartOps.CycleFactorCell(s, 0, 2);
        return SignChartOps.CycleProductColumnMark(s, 1);
    }

    [Fact]
    public void Factors_zeros_and_cycled_signs_give_the_expected_scene_and_a_move_carries_them()
    {
        var s = Study();
        Assert.Equal(["f₁", "f₂"], s.Factors.Select(f => f.Label));
        Assert.Equal(["-1", "3"], s.Zeros.Select(z => z.Label));
        Assert.Equal([SignMark.Minus, SignMark.Empty, SignMark.Plus], s.Factors[0].IntervalSigns);
        Assert.Equal(3, s.Factors[1].IntervalSigns.Count);
        Assert.Equal([SignColumnMark.Empty, SignColumnMark.Root], s.ProductColumnMarks);
        Assert.False(s.IsEmpty);

        // Dragging "-1" past "3" re-sorts the columns; marks follow their zero, the moved zero
        // stays selected, and each zero carries the interval on its left.
        var moved = SignChartOps.MoveZero(s, 0, 0.9);
        Assert.Equal(["3", "-1"], moved.Zeros.Select(z => z.Label));
        Assert.Equal(0.9, moved.Zeros[1].Position);
        Assert.Equal(1, moved.SelectedZeroIndex);
        Assert.Equal([SignColumnMark.Root, SignColumnMark.Empty], moved.ProductColumnMarks);
        Assert.Equal([SignMark.Empty, SignMark.Minus, SignMark.Plus], moved.Factors[0].IntervalSigns);

        var removed = SignChartOps.RemoveZero(moved, 0);
        Assert.Single(removed.Zeros);
        Assert.Equal([SignMark.Empty, SignMark.Plus], removed.Factors[0].IntervalSigns);
    }

    [Fact]
    public void A_saved_chart_loads_back_equal()
    {
        var s = Study();
        var json = SignChartSceneSerializer.Serialize(s);
        var back = SignChartSceneSerializer.TryDeserialize(json);

        Assert.NotNull(back);
        Assert.Equal(s.Zeros, back.Zeros);
        Assert.Equal(s.Factors.Select(f => f.Label), back.Factors.Select(f => f.Label));
        Assert.Equal(s.Factors.SelectMany(f => f.IntervalSigns), back.Factors.SelectMany(f => f.IntervalSigns));
        Assert.Equal(s.Factors.SelectMany(f => f.ColumnMarks), back.Factors.SelectMany(f => f.ColumnMarks));
        Assert.Equal(s.ProductSigns, back.ProductSigns);
        Assert.Equal(s.ProductColumnMarks, back.ProductColumnMarks);
        Assert.Null(SignChartSceneSerializer.TryDeserialize("{ not json"));
    }

    [Fact]
    public void The_layout_maps_presses_to_the_cell_mark_and_column_the_chart_draws()
    {
        var s = Study();
        var layout = SignChartLayout.Compute(s, 720, 360);
        var x0 = layout.ZeroXs[0];
        var x1 = layout.ZeroXs[1];
        var row1 = layout.FactorRowCenterY(1);

        Assert.True(layout.HitFactorColumn(x1 + 3, row1, out var factor, out var zero));
        Assert.Equal((1, 1), (factor, zero));
        Assert.True(layout.HitFactorCell((x0 + x1) / 2, row1, out factor, out var interval));
        Assert.Equal((1, 1), (factor, interval));
        Assert.True(layout.HitProductCell(layout.ChartRight - 2, layout.ProductRowCenterY, out interval));
        Assert.Equal(2, interval);
        Assert.True(layout.HitZeroOrColumnBar(x0 - 4, layout.AxisY, out zero));
        Assert.Equal(0, zero);
        Assert.True(layout.HitFactorLabel(layout.ChartLeft - 20, layout.FactorRowCenterY(0), out factor));
        Assert.Equal(0, factor);
        Assert.Equal(0.6, layout.AxisPositionFromX(x1), 3);

        var png = SignChartImageRenderer.RenderPng(s, 720, 360);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png.Take(4));
    }
}
